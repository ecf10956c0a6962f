/*
 * Wraps three stored procedures in a SQL Server database, reached through a named connection
 * string from the application configuration. One writes run-rate settings and returns a row count;
 * the other two read user roles and schedule rows into lists of small structs. Each method opens
 * its own connection, builds a stored-procedure command with typed parameters, reads every result
 * row, and closes the reader and connection in a finally block, so no connection state is shared
 * and calls can come in any order. A FormatException while copying a row is written to the
 * console, while other exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;

namespace MSE_LIB
{
    public class MSE
    {
        // Public Constants
        public const string dbConnectionString = "SE0085MSE";
        /// <summary>
        /// Carries the single integer read from the ROW_COUNT column of sp_InsertUpdateRunRate; it
        /// stays 0 when the procedure returns no rows.
        /// </summary>
        public struct MSEConfigurationSPResultRecord
        {
            private int _ROW_COUNT;

            public int ROW_COUNT
            {
                get { return _ROW_COUNT; }
                set { _ROW_COUNT = value; }
            }

        }

        /// <summary>
        /// Sends run-rate settings to sp_InsertUpdateRunRate; empty strings and zero integers are
        /// sent as SQL NULL, while both dates are always sent as given.
        /// </summary>
        public MSEConfigurationSPResultRecord InsertMSEConfigurationRecord(string AssemblyLineAbbrv, string MfgGate, int SchedRunRate, DateTime StartDate, DateTime EndDate, int PerformLevel1 , int PerformLevel2)
        {            
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;

            // Starts at the struct default, so ROW_COUNT is 0 unless a row supplies a parsable
            // value.
            MSEConfigurationSPResultRecord queryResult = new MSEConfigurationSPResultRecord();

            try
            {
                // Connection to MSE DB
                string connectionString = ConfigurationManager.ConnectionStrings[dbConnectionString].ConnectionString;
                dbConnection = new SqlConnection(connectionString);
                dbConnection.Open();

                // Create SQL Command
                SqlCommand cmd = new SqlCommand("sp_InsertUpdateRunRate", dbConnection);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // Declare Parameters and its value
                cmd.Parameters.Add("@pAssemblyLineAbbrv", System.Data.SqlDbType.VarChar).Value = ((AssemblyLineAbbrv == "") ? System.Convert.DBNull : AssemblyLineAbbrv);
                // As with the line above, an empty string becomes DBNull; null is not tested and
                // is assigned unchanged.
                cmd.Parameters.Add("@pMfgGate", System.Data.SqlDbType.VarChar).Value = ((MfgGate == "") ? System.Convert.DBNull : MfgGate);
                cmd.Parameters.Add("@pSchedBeginDate", System.Data.SqlDbType.DateTime).Value = StartDate;
                cmd.Parameters.Add("@pSchedEndDate", System.Data.SqlDbType.DateTime).Value = EndDate;
                // Zero means NULL here: SchedRunRate 0 sends NULL and 120 sends 120, so a literal
                // zero cannot reach the procedure; the two performance levels below follow the
                // same rule.
                cmd.Parameters.Add("@pSchedRunRate", System.Data.SqlDbType.Int).Value = ((SchedRunRate == 0) ? System.Convert.DBNull : SchedRunRate);
                cmd.Parameters.Add("@pPerformLevel1", System.Data.SqlDbType.Int).Value = ((PerformLevel1 == 0) ? System.Convert.DBNull : PerformLevel1);
                cmd.Parameters.Add("@pPerformLevel2", System.Data.SqlDbType.Int).Value = ((PerformLevel2 == 0) ? System.Convert.DBNull : PerformLevel2);

                // call store procedure
                dbReader = cmd.ExecuteReader();

                // Every row overwrites ROW_COUNT, so rows holding "2" and then "5" leave 5 in the
                // result.
                while (dbReader.Read())
                {
                    try
                    {
                        // A NULL column converts to an empty string, which int.Parse rejects with
                        // FormatException; that is caught below and the earlier value kept. A
                        // number too large for int throws OverflowException, which is not caught
                        // and ends the call.
                        queryResult.ROW_COUNT = int.Parse(dbReader["ROW_COUNT"].ToString());
                    }
                    catch (FormatException e)
                    {
                        System.Console.WriteLine(e.Message);
                    }
                }
            }
            finally
            {
                // Runs whether the body finished or threw; the null checks cover a failure before
                // the connection or reader was created.
                if (dbConnection != null)
                {
                    dbConnection.Close();
                }
                if (dbReader != null)
                {
                    dbReader.Close();
                }
            }
            // The struct is returned by value, so the caller gets its own copy.
            return queryResult;
        }

        /// <summary>
        /// Holds one role name per row returned by sp_SelectUserRole.
        /// </summary>
        public struct UserRole
        {
            private string _Role;

            public string Role
            {
                get { return _Role; }
                set { _Role = value; }
            }
        }

        /// <summary>
        /// Returns every role row for the given user, in the order the procedure yields them, or an
        /// empty list when there are none. Unlike the insert method, the argument is passed
        /// unchanged, so an empty string is not turned into NULL.
        /// </summary>
        public List<UserRole> SelectUserRole(string User)
        {
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;

            // Built before the try, so rows already added are still in the list if the loop ends
            // early, though an exception means the list is never returned.
            List<UserRole> rolePool = new List<UserRole>();
            UserRole results;

            try
            {
                // Connection to MSE DB
                string connectionString = ConfigurationManager.ConnectionStrings[dbConnectionString].ConnectionString;
                dbConnection = new SqlConnection(connectionString);
                dbConnection.Open();

                // Create SQL Command
                SqlCommand cmd = new SqlCommand("sp_SelectUserRole", dbConnection);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // Declare Parameters and its value
                cmd.Parameters.Add("@User", System.Data.SqlDbType.VarChar).Value = User;

                // call store procedure
                dbReader = cmd.ExecuteReader();

                while (dbReader.Read())
                {
                    results = new UserRole();

                    try
                    {
                        // A NULL Role becomes an empty string and is still added to the list.
                        results.Role = dbReader["Role"].ToString();
                        rolePool.Add(results);
                    }
                    catch (FormatException e)
                    {
                        System.Console.WriteLine(e.Message);
                    }
                }
            }
            finally
            {
                if (dbConnection != null)
                {
                    dbConnection.Close();
                }
                if (dbReader != null)
                {
                    dbReader.Close();
                }
            }
            return rolePool;
        }

        /// <summary>
        /// One row of sp_SelectScheduleRecord with every column kept as text, dates and numbers
        /// included, so their format is whatever the reader's ToString conversion produces.
        /// </summary>
        public struct ScheduleDetails
        {
            private string _Q2C;
            private string _JobName;
            private string _TargetDate;
            private string _ShipDate;
            private string _Released;
            private string _Queued;
            private string _ActualStart;
            private string _SER;
            private string _RunTime;
            private string _ElecClpx;
            private string _MechClpx;
            private string _ScheduledStart;
            private string _ScheduledFinish;
            private string _ActualFinish;

            public string Q2C
            {
                get { return _Q2C; }
                set { _Q2C = value; }
            }

            public string JobName
            {
                get { return _JobName; }
                set { _JobName = value; }
            }


            public string TargetDate
            {
                get { return _TargetDate; }
                set { _TargetDate = value; }
            }

            public string ShipDate
            {
                get { return _ShipDate; }
                set { _ShipDate = value; }
            }

            public string Released
            {
                get { return _Released; }
                set { _Released = value; }
            }

            public string Queued
            {
                get { return _Queued; }
                set { _Queued = value; }
            }

            public string ActualStart
            {
                get { return _ActualStart; }
                set { _ActualStart = value; }
            }

            public string SER
            {
                get { return _SER; }
                set { _SER = value; }
            }


            public string RunTime
            {
                get { return _RunTime; }
                set { _RunTime = value; }
            }

            public string ElecClpx
            {
                get { return _ElecClpx; }
                set { _ElecClpx = value; }
            }

            public string MechClpx
            {
                get { return _MechClpx; }
                set { _MechClpx = value; }
            }

            public string ScheduledStart
            {
                get { return _ScheduledStart; }
                set { _ScheduledStart = value; }
            }

            public string ScheduledFinish
            {
                get { return _ScheduledFinish; }
                set { _ScheduledFinish = value; }
            }

            public string ActualFinish
            {
                get { return _ActualFinish; }
                set { _ActualFinish = value; }
            }

        }

        /// <summary>
        /// Passes the three filters unchanged to sp_SelectScheduleRecord and returns one
        /// ScheduleDetails per result row, in the procedure's order.
        /// </summary>
        public List<ScheduleDetails> SelectScheduleDetails(String AssemblyLineAbbrv, String MfgGate, String Report)
        {
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;

            // Empty when the procedure returns no rows; the caller never receives null.
            List<ScheduleDetails> schedulePool = new List<ScheduleDetails>();
            ScheduleDetails results;

            try
            {
                // Connection to MSE DB
                string connectionString = ConfigurationManager.ConnectionStrings[dbConnectionString].ConnectionString;
                dbConnection = new SqlConnection(connectionString);
                dbConnection.Open();

                // Create SQL Command
                SqlCommand cmd = new SqlCommand("sp_SelectScheduleRecord", dbConnection);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // Declare Parameters and its value
                cmd.Parameters.Add("@pAssemblyLineAbbrv", System.Data.SqlDbType.VarChar).Value = AssemblyLineAbbrv;
                cmd.Parameters.Add("@pMfgGate", System.Data.SqlDbType.VarChar).Value = MfgGate;
                cmd.Parameters.Add("@pReport", System.Data.SqlDbType.VarChar).Value = Report;

                // call store procedure
                dbReader = cmd.ExecuteReader();

                while (dbReader.Read())
                {
                    // A fresh struct per row keeps values from the previous row from carrying
                    // over; Add stores a copy of the struct, so reassigning it later does not
                    // alter entries already in the list.
                    results = new ScheduleDetails();

                    try
                    {
                        // NULL columns become empty strings; a column name missing from the result
                        // set throws IndexOutOfRangeException, which the FormatException handler
                        // does not catch, so it ends the whole call.
                        results.Q2C = dbReader["Q2C"].ToString();
                        results.JobName = dbReader["JobName"].ToString();
                        results.TargetDate = dbReader["TargetDate"].ToString();
                        results.ShipDate = dbReader["ShipDate"].ToString();
                        results.Released = dbReader["Released"].ToString();
                        results.Queued = dbReader["Queued"].ToString();
                        results.ActualStart = dbReader["ActualStart"].ToString();
                        results.SER = dbReader["SER"].ToString();
                        results.RunTime = dbReader["RunTime"].ToString();
                        results.ElecClpx = dbReader["ElecClpx"].ToString();
                        results.MechClpx = dbReader["MechClpx"].ToString();
                        results.ScheduledStart = dbReader["ScheduledStart"].ToString();
                        results.ScheduledFinish = dbReader["ScheduledFinish"].ToString();
                        results.ActualFinish = dbReader["ActualFinish"].ToString();
                        // Reached only after all fourteen fields were read, so a row is added
                        // whole or not at all.
                        schedulePool.Add(results);
                    }
                    catch (FormatException e)
                    {
                        System.Console.WriteLine(e.Message);
                    }
                }
            }
            finally
            {
                // The same cleanup as the other two methods, run on both success and failure.
                if (dbConnection != null)
                {
                    dbConnection.Close();
                }
                if (dbReader != null)
                {
                    dbReader.Close();
                }
            }
            // Holds every row read, each one with all fourteen fields set.
            return schedulePool;
        }
    }
}
