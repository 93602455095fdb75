using Microsoft.Win32;
using System.Security.Cryptography;

namespace talriNix.Shared.Security;

public enum RightAction{View,Create,Edit,Unpost,Storno}
