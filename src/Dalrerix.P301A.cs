/*
 * Declares two contracts for a printer setup flow. One covers inspection, driver install, queue
 * and port creation, paper setup and checks, profile saving and backup restore. A narrower one
 * covers driver registration and installation.
 */

namespace Dalrerix.P301A
{
    public interface IBackend
    {
        Inventory Inspect();
        bool DriverExists(string model);
        void InstallDriver(string model);
        /// <summary>
        /// The QueueBackup returned here is the type that WriteBackup stores and Restore accepts.
        /// </summary>
        QueueBackup Capture();
        void WriteBackup(QueueBackup backup);
        void CreateQueue(InstallPlan plan);
        void SetPort(string port);
        void ConfigurePaper();
        void VerifyPaper();
        int ConfigureDevice();
        void SaveProfile(InstallPlan plan);
        void Restore(QueueBackup backup);
        void RemoveCreatedQueue();
        void Log(string text);
    }
    public interface IDriverInstallation
    {
        bool IsRegistered(string model);
        int RunPrintUI(string arguments);
        void InstallSignedPackage(string model, string inf);
        void Log(string text);
    }
}
