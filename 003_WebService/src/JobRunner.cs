using System;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Pelmetro.WebService.Entities;

public static partial class JobRunner
{
    /// <summary>
    /// These are the incoming URLs of the Central Administration web application, not of the
    /// request's own.
    /// </summary>
    public static string[] GetAlternateUrls()
    {
        return SPAdministrationWebApplication.Local.AlternateUrls.Cast<SPAlternateUrl>().Select(x => x.IncomingUrl).ToArray();
    }

    /// <summary>
    /// An unknown job name returns the result untouched: JobId and HasRights are never set.
    /// </summary>
    public static JobRightsResult GetJobRights(SPWeb web, string jobName)
    {
        SPJobDefinition job = web.Site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().FirstOrDefault(x => x.Name == jobName);
        JobRightsResult result = new JobRightsResult();
        if (job != null)
        {
            result.JobId = job.Id;
            // Rights mean farm administrator, whatever the user's rights on the web.
            result.HasRights = SPFarm.Local.CurrentUserIsAdministrator();
        }
        return result;
    }

    /// <summary>
    /// Example: client clock 10:00 and server clock 10:05 at the call, jobTime 09:58 on the client,
    /// so since is 10:03 on the server.
    /// </summary>
    public static void RunWhenDue(Guid jobId, DateTime clientTime, DateTime jobTime)
    {
        // jobTime is on the client's clock: the clocks' difference moves it onto the server's (in UTC, as job history is).
        DateTime since = jobTime.ToUniversalTime() + (DateTime.UtcNow - clientTime.ToUniversalTime());
        SPSite site = SPContext.Current.Site;
        SPJobDefinition job = site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().FirstOrDefault(x => x.Id == jobId);
        if (job == null)
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Error: Can't find job '{0}' passed as argument.", jobId));

        // The job is started and awaited only when no successful run on this site's database began
        // since then; otherwise the call returns at once.
        if (!job.HistoryEntries.Any(x => x.StartTime >= since && x.Status == SPRunningJobStatus.Succeeded && x.DatabaseName == site.ContentDatabase.Name))
            WaitForJobCompletion(site, job.Name);
    }
}
