// Stand-in for the Windows Installer COM interop (ProgID WindowsInstaller.Installer). Windows
// Installer is a Windows host that Mono can't reach (no COM: Type.GetTypeFromProgID throws
// NotImplementedException), so this holds only the interfaces and members that
// ObroVia.Tools.InstallTools calls, with nothing behind them.
namespace WindowsInstaller
{
    /// <summary>Automation object of Windows Installer.</summary>
    public interface Installer
    {
        Database OpenDatabase(string DatabasePath, object OpenMode);
    }

    /// <summary>An opened installer package.</summary>
    public interface Database
    {
        View OpenView(string Sql);
    }

    /// <summary>A query on a package.</summary>
    public interface View
    {
        void Execute(object Params);

        Record Fetch();
    }

    /// <summary>A row of a query, whose fields are 1-based.</summary>
    public interface Record
    {
        string this[int Field] { get; }
    }
}
