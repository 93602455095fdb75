/*
 * Lets the user set the base sales price of a finished product, keeping a markup-over-cost field,
 * a net price and a VAT-inclusive gross price in step as any one of them is edited. EditAsync
 * loads the stored price and shows this dialog modally. PrepareOrderAsync opens the dialog in turn
 * for each item that MissingOrderSalesPricesAsync returns for a production order. Saving checks
 * the net price and markup, then passes them to ProductionService with the unit's warehouse type
 * and site.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using talriNix.Services;
using talriNix.Models;
using talriNix.Shared.Numbers;

namespace talriNix.Views;

public sealed class GpSalesPriceDialog : Window
{
    readonly ProductionService svc;
    readonly int roba,site;
    readonly string tip;
    readonly decimal nc,vat;
    /// <summary>
    /// Re-entrancy guard: writing one box's Text raises that box's TextChanged, which would
    /// otherwise call Calculate again and recompute from the field just written.
    /// </summary>
    bool updating;
    readonly TextBox net=new(), gross=new(), markup=new();

    GpSalesPriceDialog(ProductionService service,int item,string name,decimal cost,GpSalesPrice price,string wh,int obj)
    {
        // The VAT rate comes from the stored price record rather than a parameter, so every
        // calculation uses the rate loaded in EditAsync.
        svc=service;roba=item;tip=wh;site=obj;nc=cost;vat=price.Vat;
        Title="Prodajna cijena gotovog proizvoda";Width=560;Height=500;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new StackPanel{Margin=new Thickness(22)};Content=panel;
        panel.Children.Add(new TextBlock{Text=$"{item} — {name}",FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock{Text=$"NC / procjena: {nc:N4} KM • PDV tarifa: {vat:N2}%",Margin=new Thickness(0,8,0,12)});
        Field("Predloženi dodatak na NC %",markup);Field("Prodajna cijena bez PDV-a",net);Field("Prodajna cijena sa PDV-om",gross);
        // The starting values are set before the TextChanged handlers are attached below, so
        // loading them does not start a recalculation that would overwrite the stored figures.
        markup.Text=price.Markup.ToString("0.####");net.Text=price.Net.ToString("0.####");gross.Text=price.Gross.ToString("0.####");
        panel.Children.Add(new TextBlock{Text="Čuva osnovnu prodajnu cijenu GP-a. Ne mijenja NC, količinu, ranije dokumente niti cijene MP/VP objekata.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,12)});
        var save=new Button{Content="Potvrdi i sačuvaj cijenu",Padding=new Thickness(10),IsDefault=true};
        panel.Children.Add(save);
        net.TextChanged+=(_,__)=>Calculate();gross.TextChanged+=(_,__)=>Calculate(fromGross:true);markup.TextChanged+=(_,__)=>Calculate(fromMarkup:true);
        save.Click+=async(_,__)=>
        {
            // Only net and markup are checked and saved, because gross is always derived from net.
            // Net must be above zero, but a markup of zero is accepted.
            if(!Number(net.Text,out decimal cenaNet)||cenaNet<=0||!Number(markup.Text,out decimal mark)||mark<0){MessageBox.Show(this,"Unesite pozitivnu cijenu i nenegativan dodatak.");return;}
            // The button stays disabled while saving so a second click cannot start another save.
            // On failure it is enabled again and the dialog stays open; on success, setting
            // DialogResult closes it.
            save.IsEnabled=false;try{await svc.SaveGpSalesPriceAsync(roba,cenaNet,mark,tip,site);DialogResult=true;}
            catch(Exception ex){MessageBox.Show(this,ex.Message,"Cijena nije sačuvana");save.IsEnabled=true;}
        };
    }
    /// <summary>
    /// Casts Content to the StackPanel, so it only works after the constructor has assigned
    /// Content.
    /// </summary>
    void Field(string label,TextBox box){var panel=(StackPanel)Content;panel.Children.Add(new TextBlock{Text=label});box.Margin=new Thickness(0,3,0,8);box.Padding=new Thickness(6);panel.Children.Add(box);}
    static bool Number(string s,out decimal n) => DecimalInput.TryParse(s,out n);
    /// <summary>
    /// Each path ends with a net value and, unless the edit came from gross, writes the gross
    /// derived from it. A gross edit rewrites only net, so the user's gross text stays as typed.
    /// Unparsable or negative input returns early, leaving the other fields unchanged, and finally
    /// still clears the guard.
    /// </summary>
    void Calculate(bool fromGross=false,bool fromMarkup=false)
    {
        if(updating)return;updating=true;try
        {
            decimal value;
            if(fromMarkup){if(!Number(markup.Text,out decimal g)||g<0)return;value=GpPriceMath.Suggested(nc,g);net.Text=value.ToString("0.####");}
            else if(fromGross){if(!Number(gross.Text,out decimal g)||g<0)return;value=GpPriceMath.Net(g,vat);net.Text=value.ToString("0.####");}
            else if(!Number(net.Text,out value)||value<0)return;
            if(!fromGross)gross.Text=GpPriceMath.Gross(value,vat).ToString("0.####");
        }finally{updating=false;}
    }
    /// <summary>
    /// The saved price is fetched before the dialog is built, so it opens prefilled. Returns true
    /// only after a successful save.
    /// </summary>
    public static async Task<bool> EditAsync(Window owner,ProductionService svc,int roba,string naziv,decimal nc,string tip,int site)
    {var price=await svc.GetGpSalesPriceAsync(roba);var d=new GpSalesPriceDialog(svc,roba,naziv,nc,price,tip,site){Owner=owner};return d.ShowDialog()==true;}

    public static async Task<bool> PrepareOrderAsync(Window owner,ProductionService svc,ProductionOrder order)
    {
        // First throws if the order's JedinicaId matches none of the returned units.
        var unit=(await svc.GetUnitsAsync(false)).First(x=>x.JedinicaId==order.JedinicaId);
        foreach(var item in await svc.MissingOrderSalesPricesAsync(order))
            if(!await EditAsync(owner,svc,item.Roba,item.Naziv,item.VecaAlternativa,unit.TipObjGp,unit.SifObjGp))return false;
        return true;
    }
}
