/*
 * Keeps every known computer in memory as an XML element keyed by name and stores the set as XML
 * files in a folder resolved from the executable's folder. Load empties the dictionary and imports
 * the store folder. Import merges any folder into it, Save rewrites the folder from the
 * dictionary, and AddComputer creates an entry or refreshes its LastSeen. Callers change the
 * elements in place between Load and Save, so the dictionary is the only state and Save writes
 * whatever it holds.
 */
using System.Xml.Linq;
using WELVAVEX.Common.Utilities.Helpers;
using WELVAVEX.Utilities.ScanWin.Common.Model;

namespace WELVAVEX.Utilities.ScanWin.Data_Store;

public interface IDataStore
{
    string DATASTORE { get; }
    bool ValidateDataStorePath();
}

/// <summary>
/// A computer: &lt;Computer Name Source LastSeen LastScanned&gt;, a child per scanned item.
/// </summary>
public class DataStore : IDataStore
{
    private readonly IOptions _options = Options.Instance;

    public static DataStore Instance { get; } = new DataStore();

    /// <summary>
    /// Recomputed on each read. A relative AppSetting_DataStorePath is resolved against the
    /// executable's folder; an absolute one replaces it, as Path.Combine does.
    /// </summary>
    public string DATASTORE => Path.GetFullPath(Path.Combine(AssemblyHelper.GetExecutingAssemblyPath(), _options.AppSetting_DataStorePath));

    /// <summary>
    /// Keys ignore case, so "pc1" and "PC1" are one computer, and the key keeps the spelling first
    /// added.
    /// </summary>
    public Dictionary<string, XElement> Computers { get; } = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

    public bool ValidateDataStorePath()
    {
        try
        {
            // Returns true also when the folder already exists; any exception, such as a bad path
            // or a lack of access, gives false.
            Directory.CreateDirectory(DATASTORE);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Load()
    {
        Computers.Clear();
        Import(DATASTORE);
    }

    /// <summary>
    /// Merges every store file under the path: a computer the store lacks is added, one it has is
    /// replaced when the imported one was scanned later.
    /// </summary>
    public void Import(string path)
    {
        // Searches subfolders too and takes Computer elements at any depth. Both a per-computer
        // file, whose root is Computer, and a DataStore.xml, which holds Computer children, are
        // read.
        foreach (var computer in Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).SelectMany(f => XElement.Load(f).DescendantsAndSelf("Computer")))
        {
            var name = (string)computer.Attribute("Name");
            // Example: an imported B scanned in 2000 against a stored B scanned in 2024 loses,
            // because 2000 > 2024 is false. An import without LastScanned never replaces an
            // existing entry, since a comparison with null is false. A stored entry without
            // LastScanned counts as MinValue, so any scanned import replaces it.
            if (!Computers.TryGetValue(name, out var own) || (DateTime?)computer.Attribute("LastScanned") > ((DateTime?)own.Attribute("LastScanned") ?? DateTime.MinValue))
                Computers[name] = computer;
        }
    }

    public void Save()
    {
        // Deletes only the xml files directly in the folder, not in subfolders. This way a removed
        // computer, or a switch between the per-computer and single-file modes, leaves no stale
        // file behind.
        foreach (var file in Directory.GetFiles(DATASTORE, "*.xml"))
            File.Delete(file);
        if (_options.AppSetting_PerComputerDataStore)
        {
            foreach (var computer in Computers)
                computer.Value.Save(Path.Combine(DATASTORE, computer.Key + ".xml"));
        }
        else
            new XElement("Computers", Computers.Values).Save(Path.Combine(DATASTORE, "DataStore.xml"));
    }

    public void AddComputer(string name, string source)
    {
        // Source is set only when the entry is created, so a computer found again by another
        // discovery keeps its first source. LastSeen is refreshed on every call.
        if (!Computers.TryGetValue(name, out var computer))
            Computers[name] = computer = new XElement("Computer", new XAttribute("Name", name), new XAttribute("Source", source));
        computer.SetAttributeValue("LastSeen", DateTime.UtcNow);
    }
}
