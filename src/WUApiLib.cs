  /*
   * Searches Windows Update through the WUApiLib COM interop, prints each matching update's title
   * and description, downloads them all, then installs those that report IsDownloaded. Main drives
   * everything on one session. The search result feeds the downloader, and the downloaded subset
   * feeds the installer. Download and install run asynchronously while the callback classes print
   * progress, and Main loops on IsCompleted before calling the matching End method. When the
   * search finds no updates, nothing is downloaded or installed.
   */
  namespace WindowsUpdateAsync
  {
      using System;
      using WUApiLib;

      internal class onCompletedInstall : IInstallationCompletedCallback
      {
          public onCompletedInstall()
          {
          }

          /// <summary>
          /// Runs once when the install job finishes and prints only the updates that now report
          /// IsInstalled, so an update that did not install prints nothing here.
          /// </summary>
          void IInstallationCompletedCallback.Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs)
          {
              foreach (IUpdate update in installationJob.Updates)
              {
                  if (update.IsInstalled)
                  {
                      Console.WriteLine(update.Title + " Status : Installed");
                  }
              }
          }
      }

      internal class onDownloadCompleted : IDownloadCompletedCallback
      {
          public onDownloadCompleted()
          {
          }

          public void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs)
          {

          }
      }

      internal class onDownloadProgress : IDownloadProgressChangedCallback
      {
          public int PerCentIndicator { get; set; }
          public string KbNumber { get; set; }

          public onDownloadProgress()
          {
          }

          /// <summary>
          /// Runs on each download progress change and prints one line per update in the job.
          /// CurrentUpdatePercentComplete describes the update being downloaded now, so every title
          /// in one call is paired with that same percentage.
          /// </summary>
          public void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs)
          {
              foreach (IUpdate update in downloadJob.Updates)
              {
                  Console.WriteLine(String.Format("Downloading {0} Downloaded {1}", update.Title, callbackArgs.Progress.CurrentUpdatePercentComplete));
              }
          }
      }

      internal class onProgressChangedInstall : IInstallationProgressChangedCallback
      {
          public onProgressChangedInstall()
          {
          }

          /// <summary>
          /// Runs on each install progress change and, like the download callback, prints the
          /// current update's percentage beside every title in the job.
          /// </summary>
          void IInstallationProgressChangedCallback.Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs)
          {
              foreach (IUpdate update in installationJob.Updates)
              {
                  Console.WriteLine(String.Format("Installing {0} Installed {1}", update.Title, callbackArgs.Progress.CurrentUpdatePercentComplete));
              }
          }
      }

      internal class WindowsUpdateAsync
      {
          private static void Main(string[] args)
          {
              UpdateSessionClass session = new UpdateSessionClass();
              IUpdateSearcher searcher = session.CreateUpdateSearcher();
              Console.WriteLine("Searching relavant patches, may take some time, Please don't cancel......");
              // Four clauses joined by or: uninstalled updates to install, present updates to
              // uninstall, and installs or uninstalls already applied that still need a reboot.
              ISearchResult result = searcher.Search(criteria: "IsInstalled=0 and DeploymentAction='Installation' or " +
                                                                 "IsPresent=1 and DeploymentAction='Uninstallation' or " +
                                                                 "IsInstalled=1 and DeploymentAction='Installation' and RebootRequired=1 or " +
                                                                 "IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1");
              
              Console.WriteLine(String.Format("Found {0} Relavant Patches", result.Updates.Count));
              // Indexes run from 0 to Count-1, so three updates print entries 0, 1 and 2.
              for (int i = 0; i <= result.Updates.Count - 1; i++)
              {
                  Console.WriteLine("Title ===== " + result.Updates[i].Title + " \n\n  Description ==== " + result.Updates[i].Description + "\n\n");
              }

              if (result.Updates.Count > 0)
              {
                  Console.WriteLine("\n");
                  Console.WriteLine("Downloading...........\n");
                  UpdateDownloader updateDownloader = session.CreateUpdateDownloader();
                  updateDownloader.Updates = result.Updates;
                  // Returns at once with a job. The null third argument is the state object passed
                  // to the callbacks.
                  IDownloadJob downloadJob = updateDownloader.BeginDownload(new onDownloadProgress(), new onDownloadCompleted(), null);
                  
                  // Loops until the job reports completion, so that EndDownload is only called on
                  // a finished job.
                  while (downloadJob.IsCompleted != true)
                  {
                  }

                  updateDownloader.EndDownload(downloadJob);
                  // Only updates whose download succeeded go into this collection, so the
                  // installer may get fewer updates than the search found.
                  UpdateCollection collection = new UpdateCollectionClass();
                  foreach (IUpdate item in result.Updates)
                  {
                      if (item.IsDownloaded == true)
                      {
                          Console.WriteLine("Downloaded " + item.Title);
                          collection.Add(item);
                      }
                  }

                  //Installing Updates
                  Console.WriteLine("Installing...........\n");
                  IUpdateInstaller installer = session.CreateUpdateInstaller();
                  installer.Updates = collection;
                  // Starts the install on the downloaded subset with progress and completion
                  // callbacks.
                  IInstallationJob job = installer.BeginInstall(new onProgressChangedInstall(), new onCompletedInstall(), null);
                  while (!job.IsCompleted)
                  {
                  }
                  // Called only after the loop above sees IsCompleted, matching the download
                  // sequence.
                  installer.EndInstall(job);
                  Console.WriteLine("All Done, Please reboot your computer if required");
              }
          }
      }
  }
