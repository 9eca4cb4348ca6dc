/*
 * Integration tests that drive the Patient API over HTTP through an in-process server and check
 * the results directly in the database. Each test adds its own patient, named by a fresh random
 * string, so rows from other tests or runs don't disturb the assertions.
 */
using DPMService.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using System.Net.Http.Json;
using Xunit;

public class PatientTests
{
    static readonly HttpClient client = new WebApplicationFactory<Program>().CreateClient();
    static PatientTests() { } // starts the service, which sets the connection string, before Sql runs
    /// <summary>
    /// The first ten hex digits of a new GUID. xUnit builds a new instance for each test, so each
    /// test gets its own name.
    /// </summary>
    readonly string name = Guid.NewGuid().ToString("N")[..10];

    static object Sql(string sql, params object[] values)
    {
        using var con = new MySqlConnection(dbhelper.connectionstring);
        con.Open();
        var cmd = new MySqlCommand(sql, con);
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
        return cmd.ExecuteScalar();
    }

    int AddPatient()
    {
        // The insert and last_insert_id run in one command on one connection, so the value
        // returned is this row's ID.
        return Convert.ToInt32(Sql("insert into Patient (Pat) values (@p0); select last_insert_id()", name));
    }

    [Fact]
    public void PostIdCharge_LogsChargeAndLeavesPatientAsGetListsIt()
    {
        int id = AddPatient();
        // The id and the charge travel together in one route segment, and the request has no body.
        client.PostAsync("api/Patient/" + id + ",12.50", null).Result.EnsureSuccessStatusCode();
        Assert.Contains(client.GetFromJsonAsync<List<Patient>>("api/Patient").Result, p => p.ID == id && p.Pat == name);
        Assert.Equal("12.50", Sql("select Charge from PatChargeLog where PatID=@p0", id));
    }

    [Fact]
    public void Search_FindsByPartOfPat_AndLogsEachSearch()
    {
        AddPatient();
        long logs = (long)Sql("select count(*) from PatChargeLog");
        // Six characters from the middle of name match only this test's patient.
        Assert.Single(client.GetFromJsonAsync<List<Patient>>("api/Patient/search/" + name[2..8]).Result);
        Assert.Empty(client.GetFromJsonAsync<List<Patient>>("api/Patient/search/a'b").Result);
        // Both searches, including the one that finds nothing, add one log row each.
        Assert.Equal(logs + 2, (long)Sql("select count(*) from PatChargeLog"));
    }

    [Fact]
    public void Put_ChangesPatEncryptedWithSecKey()
    {
        int id = AddPatient();
        var request = new HttpRequestMessage(HttpMethod.Put, "api/Patient/" + id) { Content = JsonContent.Create(new Patient { ID = id, Pat = name + "x" }) };
        request.Headers.Add("SecKey", "geheim");
        client.SendAsync(request).Result.EnsureSuccessStatusCode();
        // The expected value comes from the database's own encrypt function, called with the same
        // key and text.
        Assert.Equal(Sql("select dbo.encrypt(@p0, @p1)", "geheim", name + "x"), client.GetFromJsonAsync<List<Patient>>("api/Patient/" + id).Result.Single().Pat);
    }

    [Fact]
    public void Delete_SetsAktivFalse()
    {
        int id = AddPatient();
        client.DeleteAsync("api/Patient/" + id).Result.EnsureSuccessStatusCode();
        Assert.Empty(client.GetFromJsonAsync<List<Patient>>("api/Patient/" + id).Result);
        Assert.Equal(false, Sql("select Aktiv from Patient where ID=@p0", id));
    }

    [Fact]
    public void PostWithKeys_StoresPatEncryptedInTenantTable()
    {
        string praefix = "T" + name + "_";
        Sql("insert into Mandant (ApiKey, Praefix) values (@p0, @p1)", name, praefix);
        Sql("create table " + praefix + "Patient like Patient");
        var request = new HttpRequestMessage(HttpMethod.Post, "api/Patient") { Content = JsonContent.Create(new Patient { ID = 1, Pat = "Anna" }) };
        request.Headers.Add("ApiKey", name);
        request.Headers.Add("SecKey", "geheim");
        client.SendAsync(request).Result.EnsureSuccessStatusCode();
        // The Pat<>'Anna' condition shows the stored value is not plain text, while decrypting it
        // with the key must give Anna back.
        Assert.Equal("Anna", Sql("select cast(aes_decrypt(from_base64(Pat), @p0) as char) from " + praefix + "Patient where ID=1 and Pat<>'Anna'", "geheim"));
    }
}
