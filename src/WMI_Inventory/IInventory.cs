namespace WELVAVEX.Utilities.ScanWin.WMI_Inventory
{
    public interface IInventory
    {
        int PerformInventory();
    }
}
