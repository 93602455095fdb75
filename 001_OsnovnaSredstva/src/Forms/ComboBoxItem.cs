/*
 * Pairs a numeric ID and an optional data row with display text; ToString returns that text, so
 * list controls show it.
 */
namespace OsnovnaSredstva.Forms
{
    public class ComboBoxItem
    {
        private readonly string _text;

        public int ID { get; }
        public System.Data.DataRow Row { get; }

        public ComboBoxItem(int id, string text, System.Data.DataRow row = null)
        {
            ID = id;
            _text = text;
            Row = row;
        }

        public override string ToString() => _text;
    }
}
