/*
 * Exercises the Wi-Fi routes: switching a USB phone to Wi-Fi, connecting to a typed address, and
 * reconnecting to the saved address when a new instance starts. app.Adb runs adb directly, which
 * is how a test puts the phone into TCP mode before a connect is expected to work.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenriVia.Tests;

/// <summary>Switching a phone to Wi-Fi, connecting by IP and reconnecting at start, through the /api routes.</summary>
[Collection("app")]
public sealed class WifiTests(AppFixture app) : AppTest(app)
{
    /// <summary>
    /// The serial adb gives the phone once it is connected over the network on port 5555.
    /// </summary>
    private const string Address = "127.0.0.1:5555";

    /// <summary>
    /// The JSON body is read whatever the status, because a refusal carries its message under
    /// error.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> ConnectAsync(object body)
    {
        var response = await app.Client.PostAsJsonAsync("/api/wifi/connect", body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task Switch_to_wifi_connects_the_phone_and_stores_its_address()
    {
        // Afterwards the phone shows twice, once by USB serial and once by this address with
        // connection Wi-Fi, and the address is saved as lastAddress.
        var response = await app.Client.PostAsync($"/api/devices/{AppFixture.Usb}/wifi", null);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(Address, body.GetProperty("address").GetString());
        Assert.Equal($"Connected over Wi-Fi at {Address}. You can unplug the cable.", body.GetProperty("message").GetString());

        var devices = await AppFixture.WaitForAsync(() => app.Client.GetFromJsonAsync<JsonElement>("/api/devices"),
            d => d.GetArrayLength() == 2);
        Assert.Equal("Wi-Fi", devices.EnumerateArray().Single(d => d.GetProperty("serial").GetString() == Address)
            .GetProperty("connection").GetString());
        var settings = await app.Client.GetFromJsonAsync<JsonElement>("/api/settings");
        Assert.Equal(Address, settings.GetProperty("wifi").GetProperty("lastAddress").GetString());
    }

    [Fact]
    public async Task Switch_to_wifi_needs_the_phone_on_a_network()
    {
        // A phone without a Wi-Fi IP is refused with this message.
        app.EditPhones(s => s["phones"]![0]!["wifi_ip"] = null);
        var response = await app.Client.PostAsync($"/api/devices/{AppFixture.Usb}/wifi", null);
        Assert.Equal("The phone has no Wi-Fi address. Join the phone to a Wi-Fi network first.",
            (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Connect_by_ip_takes_a_bare_ip_or_ip_and_port_and_shows_adb_refusal()
    {
        // A bare IP gets port 5555 added. The phone is not listening on TCP yet, so adb's refusal
        // text comes back as the error with 400.
        var refused = await ConnectAsync(new { address = "127.0.0.1" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal("failed to connect to '127.0.0.1:5555': Connection refused", refused.Body.GetProperty("error").GetString());

        // After tcpip 5555, the address connects even with spaces around it, and a second connect
        // to it still succeeds with its own message.
        app.Adb("-s", AppFixture.Usb, "tcpip", "5555");
        Assert.Equal(Address, (await ConnectAsync(new { address = " 127.0.0.1 " })).Body.GetProperty("address").GetString());
        var again = await ConnectAsync(new { address = Address });
        Assert.Equal($"Connected to {Address}.", again.Body.GetProperty("message").GetString());
    }

    [Theory]
    [InlineData("")]
    [InlineData(null)]
    public async Task Connect_by_ip_asks_for_an_address(string? address)
    {
        // An empty string and a body without address both give 400 asking for the address.
        var (status, body) = await ConnectAsync(address is null ? new { } : new { address });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.StartsWith("Enter the phone's IP address", body.GetProperty("error").GetString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_start_reconnects_to_the_last_address_when_asked(bool reconnect)
    {
        // TCP mode is switched on first so that a reconnect, when asked for, can succeed.
        app.Adb("-s", AppFixture.Usb, "tcpip", "5555");
        // Each case uses its own data folder and settings file, so the two runs share no settings.
        var (factory, client) = app.StartOn(Path.Combine(app.Root, $"data-{reconnect}"), new JsonObject
        {
            ["wifi"] = new JsonObject { ["reconnectAtStartup"] = reconnect, ["lastAddress"] = Address },
        }.ToJsonString());
        using (factory)
        using (client)
        {
            // Both starts list the phones; only the first also finds the Wi-Fi serial.
            var devices = await AppFixture.WaitForAsync(() => client.GetFromJsonAsync<JsonElement>("/api/devices"),
                d => d.GetArrayLength() == 2);
            // When reconnect is false the predicate never holds, so this expects WaitForAsync to
            // return the last list once its wait ends, holding only the USB phone.
            Assert.Equal(reconnect ? 2 : 1, devices.GetArrayLength());
        }
    }
}
