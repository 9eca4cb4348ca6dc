using DPMService.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using System.Net.Http.Json;
using Xunit;

public class PatientTests
{
    static readonly HttpClient client = new WebApplicationFactory<Program>().CreateClient();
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
        client.PostAsync("api/Patient/" + name + ",12.50", null).Result.EnsureSuccessStatusCode();
        return (int)Sql("select ID from Patient where Pat=@p0", name);
    }

    [Fact]
    public void PostIdCharge_AddsRowThatGetLists()
    {
        AddPatient();
        Assert.Contains(client.GetFromJsonAsync<List<Patient>>("api/Patient").Result, p => p.Pat == name);
        Assert.Equal("12.50", Sql("select Charge from Patient where Pat=@p0", name));
    }

    [Fact]
    public void Search_FindsByPartOfPat_AndLogsEachSearch()
    {
        AddPatient();
        long logs = (long)Sql("select count(*) from PatChargeLog");
        Assert.Single(client.GetFromJsonAsync<List<Patient>>("api/Patient/search/" + name[2..8]).Result);
        Assert.Empty(client.GetFromJsonAsync<List<Patient>>("api/Patient/search/a'b").Result);
        Assert.Equal(logs + 2, (long)Sql("select count(*) from PatChargeLog"));
    }

    [Fact]
    public void Put_ChangesPat()
    {
        int id = AddPatient();
        client.PutAsJsonAsync("api/Patient/" + id, new Patient { ID = id, Pat = name + "x" }).Result.EnsureSuccessStatusCode();
        Assert.Equal(name + "x", client.GetFromJsonAsync<List<Patient>>("api/Patient/" + id).Result.Single().Pat);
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
        Assert.Equal("Anna", Sql("select cast(aes_decrypt(from_base64(Pat), @p0) as char) from " + praefix + "Patient where ID=1 and Pat<>'Anna'", "geheim"));
    }
}
