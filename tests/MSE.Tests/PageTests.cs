/*
 * Drives the page over HTTP as a signed-in user and checks the effects directly in the mse
 * PostgreSQL database. SignedIn builds a client that carries Basic credentials with a user name
 * only. PostBack first fetches the form to copy its hidden state fields, then posts with the named
 * control as the event target. Scalar runs SQL both to seed rows and to read results back. The
 * rows a test seeds or saves are keyed by names carrying the Run suffix, so they can be told apart
 * from rows of earlier runs.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

// Each job through the page as ./run.sh serves it, with rows put and read in database mse.
public class PageTests
{
    const string Page = "http://127.0.0.1:8080/Default.aspx";
    static readonly NpgsqlDataSource Database = NpgsqlDataSource.Create("Host=127.0.0.1;Username=mse;Password=mse;Database=mse");
    /// <summary>
    /// Eight hex characters from a new GUID, fixed for the whole process, are appended to line
    /// names and user names so each run works on its own rows.
    /// </summary>
    static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    static HttpClient SignedIn(string user)
    {
        var client = new HttpClient();
        // The password after the colon is empty; only the user name is sent.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
        return client;
    }

    static async Task<string> PostBack(string target, Dictionary<string, string> fields)
    {
        using var client = SignedIn("tester");
        // A fresh GET for every postback supplies the current __VIEWSTATE and __EVENTVALIDATION,
        // which Web Forms checks before it accepts a post; if a field is absent from the page, the
        // regex yields an empty string.
        var form = await client.GetStringAsync(Page);
        foreach (var hidden in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            fields[hidden] = Regex.Match(form, $"id=\"{hidden}\" value=\"([^\"]*)\"").Groups[1].Value;
        // __EVENTTARGET names the control whose event the page raises, such as btnSubmit or
        // btnSearch; the caller's dictionary is changed in place.
        fields["__EVENTTARGET"] = target;
        var response = await client.PostAsync(Page, new FormUrlEncodedContent(fields));
        return await response.Content.ReadAsStringAsync();
    }

    static object Scalar(string sql)
    {
        using var command = Database.CreateCommand(sql);
        // INSERT statements also go through here; their result is null, which callers ignore.
        return command.ExecuteScalar()!;
    }

    [Fact]
    public async Task OpeningThePageShowsTheUserAndTheRole()
    {
        Scalar($"INSERT INTO UserRole VALUES ('planner{Run}', 'Planner')");
        using var client = SignedIn($"planner{Run}");
        var page = await client.GetStringAsync(Page);
        Assert.Contains($"id=\"txtUser\" type=\"text\" value=\"planner{Run}\"", page);
        Assert.Contains("id=\"txtRole\" type=\"text\" value=\"Planner\"", page);

        using var other = SignedIn($"nobody{Run}");
        page = await other.GetStringAsync(Page);
        Assert.Contains($"value=\"nobody{Run}\"", page);
        // A user with no UserRole row gets a role box with no value attribute at all.
        Assert.Contains("id=\"txtRole\" type=\"text\" />", page);
    }

    static Dictionary<string, string> RunRate(string line, string rate, string green, string yellow) => new()
    {
        ["AssemblyLine"] = line, ["MfgGate"] = "G1", ["RunRate"] = rate,
        ["StartDate"] = "2026-12-01", ["EndDate"] = "2026-12-31", ["Green"] = green, ["Yellow"] = yellow
    };

    [Fact]
    public async Task SavingARunRateInsertsThenUpdatesTheRecord()
    {
        Assert.Contains("alert('Record saved successfully.')", await PostBack("btnSubmit", RunRate($"L{Run}", "40", "30", "20")));
        // string_agg joins every row for the line with commas, so matching a single-row string
        // also proves the second save changed the row instead of adding one.
        var saved = $"SELECT string_agg(concat_ws(' ', MfgGate, SchedBeginDate::date, SchedRunRate, PerformLevel1, PerformLevel2), ',') FROM RunRate WHERE AssemblyLineAbbrv = 'L{Run}'";
        Assert.Equal("G1 2026-12-01 40 30 20", Scalar(saved));

        Assert.Contains("alert('Record saved successfully.')", await PostBack("btnSubmit", RunRate($"L{Run}", "45", "35", "25")));
        Assert.Equal("G1 2026-12-01 45 35 25", Scalar(saved));
    }

    [Fact]
    public async Task SavingWithAFieldLeftEmptyOrNotANumberWritesNothing()
    {
        // The count covers the whole table, and each of the three rejected saves (an empty line, a
        // non-number in Yellow and an empty start date) must leave it unchanged.
        var before = Scalar("SELECT count(*) FROM RunRate");
        Assert.Contains("alert('Error occured.')", await PostBack("btnSubmit", RunRate("", "40", "30", "20")));
        Assert.Contains("alert('Error occured.')", await PostBack("btnSubmit", RunRate($"E{Run}", "40", "30", "many")));
        var noStart = RunRate($"E{Run}", "40", "30", "20");
        noStart["StartDate"] = "";
        Assert.Contains("alert('Error occured.')", await PostBack("btnSubmit", noStart));
        Assert.Equal(before, Scalar("SELECT count(*) FROM RunRate"));
    }

    [Fact]
    public async Task SearchingListsTheReportsRecordsOfThatLineAndGate()
    {
        Scalar($"INSERT INTO ScheduleRecord (AssemblyLineAbbrv, MfgGate, Report, JobName) VALUES ('S{Run}', 'G1', 'Daily', 'Wanted{Run}'), ('S{Run}', 'G2', 'Daily', 'OtherGate{Run}'), ('S{Run}', 'G1', 'Weekly', 'OtherReport{Run}')");
        var page = await PostBack("btnSearch", new() { ["ScheduleAssemblyLine"] = $"S{Run}", ["ScheduleMfgGate"] = "G1", ["Report"] = "Daily" });
        // Only cells ending in the Run suffix match, so other rows on the page are ignored; of the
        // three seeded records, only the one with gate G1 and report Daily may appear.
        Assert.Equal(new[] { $"Wanted{Run}" }, Regex.Matches(page, $@"<td>(\w+{Run})</td>").Select(m => m.Groups[1].Value));

        page = await PostBack("btnSearch", new() { ["ScheduleAssemblyLine"] = $"S{Run}", ["ScheduleMfgGate"] = "G1", ["Report"] = "Monthly" });
        Assert.DoesNotContain("<td>", page);

        page = await PostBack("btnSearch", new() { ["ScheduleAssemblyLine"] = $"S{Run}", ["ScheduleMfgGate"] = "G1" });
        // Posting without a Report field gives the error alert rather than an empty list.
        Assert.Contains("alert('Error occured.')", page);
    }
}
