// Stand-in of the POS front (see Program.cs): the barcode scanner on the order edit screen. A scan
// goes to the plug-ins' OrderEditBarcodeScanned handlers; one that answers true has taken it.
//   barcode <code>     scan a barcode on the current order's edit screen
namespace Front
{
    public sealed partial class FrontHost
    {
        [Command("barcode", "<code>  scan a barcode on the current order's edit screen")]
        private void Barcode(string code)
        {
            if (!orderEditBarcodeScanned.Raise((code, CurrentOrder(), this, this)).Contains(true)) Print("[front] barcode " + code + ": no such product");
        }
    }
}
