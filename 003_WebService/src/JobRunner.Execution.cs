using System;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

public static partial class JobRunner
{
    public static Guid RunJob(SPSite site, string name)
    {
        SPJobDefinition job = site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().Where((x) => x.Name == name).FirstOrDefault();

        if (job == null)
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Error: Can't find job '{0}' passed as argument.", name));

        // Execute runs the job against the site's own content database, the one WaitForJobCompletion checks.
        job.Execute(site.ContentDatabase.Id);

        return job.Id;
    }

    public static void WaitForJobCompletion(SPSite site, string name)
    {
        // We need to sleep as jobs are not started at the same moment they are executed
        DateTime runTime = DateTime.Now.ToUniversalTime();
        // The start time is captured before the job is requested, so a run that begins immediately
        // still satisfies the history check; capturing it afterwards could miss that run.
        Guid jobId = RunJob(site, name);
        SPWebApplication webApp = site.WebApplication;
        bool found = false;

        while (!found)
        {
            // The definition is re-read from the web application on each pass so its history
            // entries reflect new runs. This loop has no timeout and waits until a matching run
            // succeeds.
            found = webApp.JobDefinitions.Cast<SPJobDefinition>()
                .Single(x => x.Id == jobId)
                .HistoryEntries.Any(b => b.StartTime >= runTime && b.Status == SPRunningJobStatus.Succeeded && b.DatabaseName == site.ContentDatabase.Name);

            if (found == true)
                break;

            System.Threading.Thread.Sleep(5000);
        }
    }
}
