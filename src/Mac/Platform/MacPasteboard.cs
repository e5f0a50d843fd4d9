using System.Security.Cryptography;
using System.Text;

namespace LorbeLia.Mac.Platform;

/// <summary>The general NSPasteboard. A concealed write also carries org.nspasteboard.ConcealedType,
/// which clipboard managers and history tools skip. changeCount goes up with every write by anyone,
/// which is how the clear guard tells whether the pasteboard still holds our copy.</summary>
static class MacPasteboard
{
    private static nint General() => ObjC.Send(ObjC.Class("NSPasteboard"), "generalPasteboard");

    public static uint? WriteText(string text, bool concealed)
    {
        var utf8 = Encoding.UTF8.GetBytes(text + "\0");
        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            var board = General();
            ObjC.Send(board, "clearContents");
            if (!ObjC.SendBool(board, "setString:forType:", ObjC.String(utf8), ObjC.String("public.utf8-plain-text\0"u8)))
                return null;
            if (concealed)
                ObjC.SendBool(board, "setString:forType:", ObjC.String("\0"u8), ObjC.String("org.nspasteboard.ConcealedType\0"u8));
            return (uint)ObjC.Send(board, "changeCount");
        }
        finally
        {
            ObjC.objc_autoreleasePoolPop(pool);
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    public static uint ChangeCount() => (uint)ObjC.Send(General(), "changeCount");

    public static void Clear() => ObjC.Send(General(), "clearContents");
}
