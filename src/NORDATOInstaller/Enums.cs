/*
 * Small enumerations for the installer's stage and for the server and manager versions that the
 * helpers are initialised with.
 */
namespace Nordato.Installer.Enum
{
    internal enum Stage
    {
        Inactive,
        Download,
        Install,
        Cancel
    }

    internal enum ServerVersion
    {
        SQLEXPRESS2014SP1,
        SQLEXPRESS2019
    }

    internal enum ManagerVersion
    {
        MSSMS12,
        MSSMSLatest
    }
}
