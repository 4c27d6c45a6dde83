namespace WELVAVEX.Utilities.ScanWin.Data_Store
{
    public interface IDataStore
    {
        string DATASTORE { get; }
        bool ValidateDataStorePath();
    }
}
