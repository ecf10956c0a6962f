<%@ Page Language="C#" AutoEventWireup="true" Inherits="MSE.Default" %>
<!DOCTYPE html>
<html>
<head><title>MSE</title></head>
<body>
    <form id="form1" runat="server">
        <p>User <input type="text" id="txtUser" runat="server" /> Role <input type="text" id="txtRole" runat="server" /></p>
        <h2>Run rate</h2>
        <p>Assembly line <input type="text" name="AssemblyLine" />
        Mfg gate <input type="text" name="MfgGate" />
        Run rate <input type="text" name="RunRate" />
        Start date <input type="text" name="StartDate" />
        End date <input type="text" name="EndDate" />
        Green <input type="text" name="Green" />
        Yellow <input type="text" name="Yellow" />
        <button type="button" id="btnSubmit" runat="server" onserverclick="btnSubmit_ServerClick">Submit</button></p>
        <h2>Schedule</h2>
        <p>Assembly line <input type="text" name="ScheduleAssemblyLine" />
        Mfg gate <input type="text" name="ScheduleMfgGate" />
        Report <input type="text" name="Report" />
        <button type="button" id="btnSearch" runat="server" onserverclick="btnSearch_ServerClick">Search</button></p>
        <asp:GridView ID="gvSchedule" runat="server" AutoGenerateColumns="true" />
    </form>
</body>
</html>
