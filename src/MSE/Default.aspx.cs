/*
 * Handles a single page: on first load it shows the signed-in user's name and role, on submit it
 * saves a configuration record built from posted form fields, and on search it fills the schedule
 * grid. Each handler creates its own MSE_LIB.MSE instance, so nothing is shared between handlers
 * except the page controls. Failures and rejected input all end the same way, with a generic alert
 * script written into the response.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MSE_LIB;
using System.Data.SqlClient;
using System.Web.Services;

namespace MSE
{
    public class Default : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.HtmlControls.HtmlButton btnSearch;
        protected System.Web.UI.HtmlControls.HtmlInputText txtUser;
        protected System.Web.UI.HtmlControls.HtmlInputText txtRole;
        protected System.Web.UI.HtmlControls.HtmlButton btnSubmit;
        protected System.Web.UI.WebControls.GridView gvSchedule;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request, so postbacks keep the user and role values already
            // in the inputs rather than querying them again.
            if (!Page.IsPostBack)
            {
                
                FetchUserRole();

            }
        }

        private void FetchUserRole()

        {
            try
            {
                System.Security.Principal.IPrincipal principal = this.Context.User;
                txtUser.Value = principal.Identity.Name;

                // An empty identity name skips the role lookup entirely and leaves txtRole as it
                // was.
                if (txtUser.Value != "")
                {
                    MSE_LIB.MSE mse = new MSE_LIB.MSE();

                    List<MSE_LIB.MSE.UserRole> userRole = mse.SelectUserRole(txtUser.Value);

                    if (userRole != null && userRole.Count > 0)
                    {

                        // Each role overwrites the previous one, so txtRole ends up with the last
                        // entry; for example, roles [A, B] leave "B".
                        foreach (MSE_LIB.MSE.UserRole urole in userRole)
                        {
                            txtRole.Value = urole.Role;

                        }
                    }
                }


            }
            catch (Exception)
            {
                Response.Write("<script>alert('Error occured.');</script>");
            }
        }
        protected void btnSubmit_ServerClick(object sender, EventArgs e)
        {

            int runRate = 0;
            int greenparts = 0;
            int yellowparts = 0;

            string assemblyline = Request.Form["AssemblyLine"];
            string MfgGate = Request.Form["MfgGate"];

            bool parsed = int.TryParse(Request.Form["RunRate"], out runRate);
            // Because &= always evaluates its right side, every field is still parsed after an
            // earlier failure. A single bad value, such as RunRate "abc", leaves parsed false.
            parsed &= DateTime.TryParse(Request.Form["StartDate"], out DateTime start);
            parsed &= DateTime.TryParse(Request.Form["EndDate"], out DateTime end);

            parsed &= int.TryParse(Request.Form["Green"], out greenparts);
            parsed &= int.TryParse(Request.Form["Yellow"], out yellowparts);
            // Stops before any database call when any of the five fields failed to parse.
            if (!parsed)
            {
                Response.Write("<script>alert('Error occured.');</script>");
                return;
            }


            MSE_LIB.MSE mse = new MSE_LIB.MSE();

            MSE_LIB.MSE.MSEConfigurationSPResultRecord resultRecord = mse.InsertMSEConfigurationRecord(assemblyline, MfgGate, runRate, start, end, greenparts, yellowparts);

            // Only a positive ROW_COUNT counts as success; zero rows reports the error alert.
            if (resultRecord.ROW_COUNT > 0)
            {
                Response.Write("<script>alert('Record saved successfully.');</script>");

            }
            else
            {
                Response.Write("<script>alert('Error occured.');</script>");
            }
        }

        
        protected void btnSearch_ServerClick(object sender, EventArgs e)

        {
            try
            {

                // A missing form field makes ToString throw, and the catch below turns that into
                // the generic alert.
                String AssemblyName = Request.Form["ScheduleAssemblyLine"].ToString();
                String MfgGateName = Request.Form["ScheduleMfgGate"].ToString();
                String ReportName = Request.Form["Report"].ToString();

                MSE_LIB.MSE mse = new MSE_LIB.MSE();

                List<MSE_LIB.MSE.ScheduleDetails> scheduleDetailscoll = mse.SelectScheduleDetails(AssemblyName, MfgGateName, ReportName);
                // The grid binds the returned list as is.
                gvSchedule.DataSource = scheduleDetailscoll;
                gvSchedule.DataBind();

            }
            catch (Exception)
            {
                Response.Write("<script>alert('Error occured.');</script>");
            }
        }

       
        }

    }
