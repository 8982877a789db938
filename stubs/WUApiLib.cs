// Stand-in for the Windows Update Agent COM API (wuapi.dll), which only Windows has. The machine's updates
// are the lines of the catalogue file named by WUA_CATALOG, fields Name=Value separated by ';'.
namespace WUApiLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public interface IUpdate { string Title { get; } string Description { get; } bool IsInstalled { get; } bool IsDownloaded { get; } }
    public interface ISearchResult { UpdateCollection Updates { get; } }
    public interface IUpdateSearcher { ISearchResult Search(string criteria); }
    public interface IDownloadJob { UpdateCollection Updates { get; } bool IsCompleted { get; } }
    public interface IInstallationJob { UpdateCollection Updates { get; } bool IsCompleted { get; } }
    public interface IDownloadResult { }
    public interface IInstallationResult { }
    public interface IDownloadCompletedCallbackArgs { }
    public interface IInstallationCompletedCallbackArgs { }
    public interface IDownloadProgressChangedCallbackArgs { UpdateProgress Progress { get; } }
    public interface IInstallationProgressChangedCallbackArgs { UpdateProgress Progress { get; } }
    public interface IDownloadProgressChangedCallback { void Invoke(IDownloadJob job, IDownloadProgressChangedCallbackArgs callbackArgs); }
    public interface IDownloadCompletedCallback { void Invoke(IDownloadJob job, IDownloadCompletedCallbackArgs callbackArgs); }
    public interface IInstallationProgressChangedCallback { void Invoke(IInstallationJob job, IInstallationProgressChangedCallbackArgs callbackArgs); }
    public interface IInstallationCompletedCallback { void Invoke(IInstallationJob job, IInstallationCompletedCallbackArgs callbackArgs); }
    public interface IUpdateInstaller { UpdateCollection Updates { get; set; } IInstallationJob BeginInstall(IInstallationProgressChangedCallback onProgressChanged, IInstallationCompletedCallback onCompleted, object state); IInstallationResult EndInstall(IInstallationJob job); }

    public class UpdateCollection : List<IUpdate> { }
    public class UpdateCollectionClass : UpdateCollection { }
    internal class SearchResult : ISearchResult { public UpdateCollection Updates { get; set; } }

    public class UpdateProgress : IDownloadProgressChangedCallbackArgs, IInstallationProgressChangedCallbackArgs, IDownloadCompletedCallbackArgs, IInstallationCompletedCallbackArgs, IDownloadResult, IInstallationResult
    {
        public UpdateProgress Progress => this;
        public int CurrentUpdatePercentComplete { get; set; }
    }

    internal class Update : Dictionary<string, string>, IUpdate
    {
        public Update(string line) : base(line.Split(';').Select(field => field.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1])) { }

        public string Title => this["Title"];
        public string Description => this["Description"];
        public bool IsInstalled => this["IsInstalled"] == "1";
        public bool IsDownloaded { get; set; }
    }

    internal class UpdateJob : IDownloadJob, IInstallationJob
    {
        private readonly Task task;

        public UpdateJob(UpdateCollection updates, Action<Update> work, Action<UpdateJob, UpdateProgress> onProgressChanged, Action<UpdateJob, UpdateProgress> onCompleted)
        {
            Updates = updates;
            task = Task.Run(() =>
            {
                foreach (Update update in updates)
                {
                    work(update);
                    // Progress is reported once per update, only after its work is done and always
                    // at 100 percent, whereas Windows Update reports progress while each update
                    // runs.
                    onProgressChanged(this, new UpdateProgress { CurrentUpdatePercentComplete = 100 });
                }
                onCompleted(this, new UpdateProgress());
            });
        }

        public UpdateCollection Updates { get; }
        public bool IsCompleted => task.IsCompleted;
    }

    // The session is also the searcher and the installer, as both work on its catalogue.
    public class UpdateSessionClass : IUpdateSearcher, IUpdateInstaller
    {
        private static string CatalogPath => Environment.GetEnvironmentVariable("WUA_CATALOG");
        private readonly List<Update> catalog = File.ReadAllLines(CatalogPath).Select(line => new Update(line)).ToList();

        public UpdateCollection Updates { get; set; }
        public IUpdateSearcher CreateUpdateSearcher() => this;
        public UpdateDownloader CreateUpdateDownloader() => new UpdateDownloader();
        public IUpdateInstaller CreateUpdateInstaller() => this;

        // Found when all the conditions of one clause hold.
        public ISearchResult Search(string criteria)
        {
            UpdateCollection found = new UpdateCollection();
            found.AddRange(catalog.Where(update => criteria.Split(" or ").Any(clause => clause.Split(" and ").All(condition =>
                update.GetValueOrDefault(condition.Split('=')[0]) == condition.Split('=')[1].Trim('\'')))));
            return new SearchResult { Updates = found };
        }

        public IInstallationJob BeginInstall(IInstallationProgressChangedCallback onProgressChanged, IInstallationCompletedCallback onCompleted, object state)
        {
            return new UpdateJob(Updates, update =>
            {
                // Nothing is installed on the machine here: IsInstalled and IsPresent become 1 for
                // an Installation action and 0 otherwise, and the whole catalogue file is
                // rewritten after each update.
                update["IsInstalled"] = update["IsPresent"] = update["DeploymentAction"] == "Installation" ? "1" : "0";
                File.WriteAllLines(CatalogPath, catalog.Select(entry => String.Join(";", entry.Select(field => field.Key + "=" + field.Value))));
            }, onProgressChanged.Invoke, onCompleted.Invoke);
        }

        /// <summary>
        /// Returns an empty result without waiting for the job, with none of the result code the
        /// real IInstallationResult carries.
        /// </summary>
        public IInstallationResult EndInstall(IInstallationJob job) => new UpdateProgress();
    }

    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        public IDownloadJob BeginDownload(IDownloadProgressChangedCallback onProgressChanged, IDownloadCompletedCallback onCompleted, object state)
        {
            // Downloading only marks each update as downloaded; no file is fetched.
            return new UpdateJob(Updates, update => update.IsDownloaded = true, onProgressChanged.Invoke, onCompleted.Invoke);
        }

        public IDownloadResult EndDownload(IDownloadJob job) => new UpdateProgress();
    }
}
