// Stands in for SharePoint's timer jobs (Microsoft.SharePoint.Administration): a web application's job definitions and
// their history. Execute runs a job at once and records its run. Farm file, inside <WebApplication>:
//   <Job Id="guid" Name="job-name"> <History Start="2020-01-01T10:00:00Z" Status="Succeeded" Database="WSS_Content"/> </Job>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPRunningJobStatus
    {
        Scheduled,
        Initialized,
        Succeeded,
        Failed,
        Retry,
        Aborted,
        Pausing,
        Paused
    }

    public class SPJobHistory
    {
        public DateTime StartTime { get; internal set; }

        public SPRunningJobStatus Status { get; internal set; }

        public string DatabaseName { get; internal set; }
    }

    public class SPJobDefinitionCollection : List<SPJobDefinition>
    {
    }

    public partial class SPJobDefinition
    {
        private readonly List<SPJobHistory> _history;

        internal SPJobDefinition(SPWebApplication webApplication, XElement element)
        {
            WebApplication = webApplication;
            Id = (Guid)element.Attribute("Id");
            Name = (string)element.Attribute("Name");
            _history = element.Elements("History").Select(h => new SPJobHistory
            {
                StartTime = XmlConvert.ToDateTime((string)h.Attribute("Start"), XmlDateTimeSerializationMode.Utc),
                Status = (SPRunningJobStatus)Enum.Parse(typeof(SPRunningJobStatus), (string)h.Attribute("Status")),
                DatabaseName = (string)h.Attribute("Database")
            }).ToList();
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public SPWebApplication WebApplication { get; private set; }

        public IEnumerable<SPJobHistory> HistoryEntries
        {
            get
            {
                lock (_history)
                    return _history.ToArray();
            }
        }

        /// <summary>Runs the job now against the content database and records the run (its start in UTC).</summary>
        public virtual void Execute(Guid contentDatabaseId)
        {
            DateTime start = DateTime.UtcNow;
            string database = WebApplication.GetContentDatabaseName(contentDatabaseId);
            lock (_history)
                _history.Add(new SPJobHistory { StartTime = start, Status = SPRunningJobStatus.Succeeded, DatabaseName = database });
        }
    }
}
