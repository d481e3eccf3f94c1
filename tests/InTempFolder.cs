// Directory.SetCurrentDirectory is process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galbelix.Utilities.KeyService.Shared.Models.Tests
{
    /// <summary>
    /// Runs each test in a fresh folder, one level below a temporary root: on Linux the code's
    /// backslash paths land beside the current directory, so they land inside the root.
    /// </summary>
    public abstract class InTempFolder : IDisposable
    {
        private readonly string previous = Directory.GetCurrentDirectory();
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        protected InTempFolder()
        {
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "work")).FullName);
        }

        protected static string LogText()
        {
            return File.ReadAllText(Directory.GetCurrentDirectory() + "\\Log\\" + DateTime.Now.ToString("dd.MM.yyyy") + "\\GalbeLixCarrier.log");
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }
    }
}
