// Stands in for Nintex Workflow's content database (Nintex.Workflow.Administration.ContentDatabase): the farm has one
// Nintex database, named in the farm file as <Nintex ConnectionString="(SQL Server connection string)" DatabaseId="1">;
// the commands run on a real SqlConnection to it.
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Nintex.Workflow;

namespace Nintex.Workflow.Administration
{
    public class ContentDatabase
    {
        private readonly string _connectionString;

        private ContentDatabase(string connectionString, int databaseId)
        {
            _connectionString = connectionString;
            DatabaseId = databaseId;
        }

        public int DatabaseId { get; private set; }

        public static ContentDatabase GetContentDatabase(SPWeb web)
        {
            var section = WorkflowConstant.Section;
            return new ContentDatabase((string)section.Attribute("ConnectionString"), (int)section.Attribute("DatabaseId"));
        }

        public int ExecuteNonQuery(SqlCommand command)
        {
            using (Open(command))
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(SqlCommand command)
        {
            using (Open(command))
                return command.ExecuteScalar();
        }

        // The caller closes command.Connection once it has read the rows.
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            Open(command);
            return command.ExecuteReader();
        }

        private SqlConnection Open(SqlCommand command)
        {
            command.Connection = new SqlConnection(_connectionString);
            command.Connection.Open();
            return command.Connection;
        }
    }
}
