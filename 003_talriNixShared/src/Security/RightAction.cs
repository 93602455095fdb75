using Microsoft.Win32;
using System.Security.Cryptography;

namespace talriNix.Shared.Security;

/// <summary>Radnja koju LegacyRights.Allows provjerava. Imena koja pozivaoci koriste za istu radnju vode se na ime ovdje:
/// View ← Read, Open, Preview, Report, None;
/// Create ← Add, Insert, Unos, Write, Copy;
/// Edit ← Modify, Update, Change, ChangeStatus, Izmjena, Promjena, VoditiRadnje;
/// Storno ← Cancel, Reverse, Control, Fiskal;
/// Unpost ← Revert, Full;
/// Post ← Knjizenje (knjiženje; dodano);
/// Delete (brisanje; dodano).</summary>
public enum RightAction{View,Create,Edit,Unpost,Storno,Post,Delete}
