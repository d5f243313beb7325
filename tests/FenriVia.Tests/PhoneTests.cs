/*
 * Calls each MCP phone tool and device route, then checks the reply and what reached the phone
 * side, read back through app.Log files such as input.log and scrcpy.log. app.EditPhones changes
 * the connected phone list between calls, so a test can add a second phone, an unauthorized or
 * offline one, or none. A tool result comes as (IsError, Text, content). A failing tool returns
 * IsError with a message rather than a JSON-RPC error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenriVia.Tests;

/// <summary>The MCP phone tools and the device routes, run through adb against the stand-in phone.</summary>
[Collection("app")]
public sealed class PhoneTests(AppFixture app) : AppTest(app)
{
    [Fact]
    public async Task Phone_list_names_the_phone_with_its_facts()
    {
        // phone_list puts a JSON array in the text block, and the first entry is the USB phone
        // with its model, connection kind and resolution.
        var (isError, text, _) = await app.ToolAsync("phone_list");
        Assert.False(isError, text);
        var phone = JsonDocument.Parse(text).RootElement[0];
        Assert.Equal(AppFixture.Usb, phone.GetProperty("serial").GetString());
        Assert.Equal("Pixel 7", phone.GetProperty("model").GetString());
        Assert.Equal("USB", phone.GetProperty("connection").GetString());
        Assert.Equal("1080x2400", phone.GetProperty("resolution").GetString());
    }

    [Fact]
    public async Task Screenshot_sends_the_png_and_its_size()
    {
        // The screenshot arrives as an image block whose base64 data starts with 0x89, the first
        // byte of the PNG signature, together with text that gives the size in pixels.
        var (isError, text, content) = await app.ToolAsync("phone_screenshot");
        Assert.False(isError, text);
        Assert.Equal("image/png", content[0].GetProperty("mimeType").GetString());
        Assert.Equal(0x89, Convert.FromBase64String(content[0].GetProperty("data").GetString()!)[0]);
        Assert.Contains("1080x2400 px", text);

        // The device route returns the PNG as a raw image/png body, not JSON.
        var png = await app.Client.PostAsync($"/api/devices/{AppFixture.Usb}/screenshot", null);
        Assert.Equal("image/png", png.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Ui_dump_lists_the_elements_with_their_centers()
    {
        // Each element in the dump carries its class, its text and the center of its bounds, which
        // is the point a tap uses.
        var (isError, text, _) = await app.ToolAsync("phone_ui_dump");
        Assert.False(isError, text);
        var send = JsonDocument.Parse(text).RootElement.EnumerateArray().Single(e => e.GetProperty("text").GetString() == "Send");
        Assert.Equal("Button", send.GetProperty("class").GetString());
        Assert.Equal(913, send.GetProperty("center").GetProperty("x").GetInt32());
    }

    [Fact]
    public async Task Touch_tools_send_their_input_commands()
    {
        // Each touch tool writes one input line prefixed by the serial. A long press at 5,6 is
        // sent as an 800 ms swipe from and to the same point, and the swipe's ms, given as the
        // string "150", is accepted and passed through.
        Assert.False((await app.ToolAsync("phone_tap", new { x = 10, y = 20 })).IsError);
        Assert.False((await app.ToolAsync("phone_long_press", new { x = 5, y = 6 })).IsError);
        Assert.False((await app.ToolAsync("phone_swipe", new { x1 = 1, y1 = 2, x2 = 3, y2 = 4, ms = "150" })).IsError);
        Assert.Equal($"{AppFixture.Usb} input tap 10 20\n{AppFixture.Usb} input swipe 5 6 5 6 800\n{AppFixture.Usb} input swipe 1 2 3 4 150\n",
            app.Log("input.log"));
        // Coordinates must be whole numbers, so 1.5 is refused with this message.
        Assert.Equal("'x' is required and must be a whole number.", (await app.ToolAsync("phone_tap", new { x = 1.5, y = 2 })).Text);
    }

    [Fact]
    public async Task Tap_text_taps_one_exact_match_and_refuses_several_or_none()
    {
        // The search text is trimmed and compared without regard to case. " send " equals "Send"
        // exactly, so only that element is tapped, at its center 913, 2196, even though "Send
        // draft" also contains it.
        var one = await app.ToolAsync("phone_tap_text", new { text = " send " });
        Assert.Equal("Tapped \"Send\" at 913, 2196.", one.Text);

        // "sen" equals no element's text and is contained in two, so the match is ambiguous:
        // nothing is tapped and the candidates are listed.
        var several = await app.ToolAsync("phone_tap_text", new { text = "sen" });
        Assert.True(several.IsError);
        Assert.StartsWith("2 elements match \"sen\", nothing was tapped.", several.Text);
        Assert.Contains("Send draft", several.Text);

        var none = await app.ToolAsync("phone_tap_text", new { text = "Call" });
        Assert.True(none.IsError);
        Assert.StartsWith("No element with the text \"Call\"", none.Text);
        // Only the first of the three calls reached the phone.
        Assert.Equal($"{AppFixture.Usb} input tap 913 2196\n", app.Log("input.log"));
    }

    [Fact]
    public async Task Typing_escapes_for_the_phone_shell_and_refuses_non_ascii()
    {
        // In the input text command each space becomes %s, while quotes, parentheses, semicolon,
        // dollar and ampersand appear in the logged line as given. For example, "hi there" goes
        // out as hi%sthere.
        Assert.False((await app.ToolAsync("phone_type", new { text = "hi there; (it's) $5 & \"more\"" })).IsError);
        Assert.Equal($"{AppFixture.Usb} input text hi%sthere;%s(it's)%s$5%s&%s\"more\"\n", app.Log("input.log"));

        // One non-ASCII character refuses the whole text, and the message names the first such
        // character.
        var refused = await app.ToolAsync("phone_type", new { text = "çay" });
        Assert.True(refused.IsError);
        Assert.StartsWith("Only plain ASCII text can be typed (found 'ç')", refused.Text);
    }

    [Fact]
    public async Task Keys_go_by_name_and_an_unknown_key_is_refused()
    {
        // Keys are given by name and sent as key event codes, so Home becomes keyevent 3; a name
        // outside the table is refused.
        Assert.False((await app.ToolAsync("phone_key", new { key = "Home" })).IsError);
        Assert.Equal($"{AppFixture.Usb} input keyevent 3\n", app.Log("input.log"));
        Assert.StartsWith("Unknown key 'menu'.", (await app.ToolAsync("phone_key", new { key = "menu" })).Text);
    }

    [Fact]
    public async Task Apps_are_listed_and_launched_by_package()
    {
        // The filter "MOZ" matches a lower-case package name, so filtering ignores case.
        Assert.Equal("org.mozilla.firefox", (await app.ToolAsync("phone_apps_list", new { filter = "MOZ" })).Text);
        Assert.Equal("Opened com.whatsapp.", (await app.ToolAsync("phone_app_launch", new { package = "com.whatsapp" })).Text);
        // The form of the package name is checked, so "rm -rf" is refused, and a well-formed name
        // that is absent is reported as not installed. Only the good launch reaches the log.
        Assert.Equal("'rm -rf' is not a valid package name.", (await app.ToolAsync("phone_app_launch", new { package = "rm -rf" })).Text);
        Assert.StartsWith("'com.example.gone' is not installed",
            (await app.ToolAsync("phone_app_launch", new { package = "com.example.gone" })).Text);
        Assert.Equal($"{AppFixture.Usb} launch com.whatsapp\n", app.Log("input.log"));
    }

    [Fact]
    public async Task Volume_is_read_set_and_kept_in_range()
    {
        // Without level the tool reads the current level and the stream's range; with level it
        // sets the level and reports the new value.
        Assert.Equal("media volume is 7 (range 0..15).", (await app.ToolAsync("phone_volume", new { stream = "media" })).Text);
        Assert.Equal("ring volume is 2 (range 0..7).", (await app.ToolAsync("phone_volume", new { stream = "ring", level = 2 })).Text);
        // 16 is outside media's range of 0..15, so it is refused and the level stays 7.
        var refused = await app.ToolAsync("phone_volume", new { stream = "media", level = 16 });
        Assert.Equal("Level must be between 0 and 15 for media.", refused.Text);
        Assert.Equal("media volume is 7 (range 0..15).", (await app.ToolAsync("phone_volume", new { stream = "media" })).Text);
    }

    [Fact]
    public async Task Files_are_pulled_to_a_path_or_the_download_folder_and_pushed()
    {
        var target = Path.Combine(app.Root, "copy", "notes.txt");
        // With local_path the file is saved at exactly that path, and the reply names it.
        Assert.Equal($"Saved to {target}", (await app.ToolAsync("phone_file_pull", new { remote_path = "/sdcard/Download/notes.txt", local_path = target })).Text);
        Assert.StartsWith("Shopping", File.ReadAllText(target));

        // Without local_path the item is copied into the pull folder. Pulling /sdcard/DCIM/ keeps
        // the folder name, so the photo ends up under DCIM/Camera there.
        Assert.False((await app.ToolAsync("phone_file_pull", new { remote_path = "/sdcard/DCIM/" })).IsError);
        Assert.True(File.Exists(Path.Combine(app.PullDir, "DCIM", "Camera", "IMG_0001.jpg")));

        var missing = await app.ToolAsync("phone_file_pull", new { remote_path = "/sdcard/none.txt" });
        // A remote path that does not exist brings back adb's own error text.
        Assert.Contains("failed to stat remote object", missing.Text);

        // A remote path ending in a slash is a folder, so the file keeps its name notes.txt inside
        // it.
        Assert.False((await app.ToolAsync("phone_file_push", new { local_path = target, remote_path = "/sdcard/Music/" })).IsError);
        Assert.True(File.Exists(Path.Combine(app.PhoneDir, "storage", AppFixture.Usb, "sdcard", "Music", "notes.txt")));
        var absent = Path.Combine(app.Root, "absent.txt");
        Assert.Equal($"'{absent}' does not exist on this computer.",
            (await app.ToolAsync("phone_file_push", new { local_path = absent, remote_path = "/sdcard/" })).Text);
    }

    [Fact]
    public async Task Live_screen_opens_scrcpy_with_the_settings_once_per_phone()
    {
        // The live settings saved here become scrcpy arguments: 4 Mbps becomes --video-bit-rate
        // 4M, maxSize 1024 becomes --max-size 1024, and audio false adds --no-audio. The window
        // title carries the phone's model.
        await app.Client.PutAsJsonAsync("/api/settings", new JsonObject
        {
            ["pullFolder"] = app.PullDir, ["live"] = new JsonObject { ["bitRateMbps"] = 4, ["maxSize"] = 1024, ["audio"] = false },
        });
        Assert.Equal("The live screen window is open on this computer.", (await app.ToolAsync("phone_screen_live")).Text);
        // A second call for the same phone finds its window open and starts nothing new.
        Assert.Equal("The live screen window is already open.", (await app.ToolAsync("phone_screen_live")).Text);
        var run = JsonDocument.Parse(app.Log("scrcpy.log")).RootElement;
        Assert.Equal(["--serial", AppFixture.Usb, "--window-title", "FenriVia · Pixel 7", "--video-bit-rate", "4M", "--max-size", "1024", "--no-audio"],
            run.GetProperty("args").EnumerateArray().Select(a => a.GetString()));
        // The log also records the adb path scrcpy was given, which must be the app's AdbExe.
        Assert.Equal(AppPaths.AdbExe, run.GetProperty("adb").GetString());

        // The once-only rule applies to each serial, so another phone can open its own window once
        // through the device route.
        app.EditPhones(s => s["phones"]!.AsArray().Add(AppFixture.Phone(s, "LIVE2")));
        async Task<string?> Live() => (await (await app.Client.PostAsync("/api/devices/LIVE2/live", null))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString();
        Assert.Equal("Live screen opened.", await Live());
        Assert.Equal("The live screen is already open.", await Live());
    }

    [Fact]
    public async Task The_phone_is_chosen_by_serial_default_or_being_the_only_one()
    {
        async Task<string> Tap(string? serial = null) => (await app.ToolAsync("phone_tap", new { serial, x = 1, y = 1 })).Text;

        // An unknown serial is refused with a pointer to phone_list.
        Assert.Equal("Phone 'NOPE' is not connected. Use phone_list to see connected phones.", await Tap("NOPE"));
        app.EditPhones(s =>
        {
            s["phones"]!.AsArray().Add(AppFixture.Phone(s, "SECOND"));
            s["phones"]!.AsArray().Add(AppFixture.Phone(s, "LOCKED", "unauthorized"));
        });
        // With three phones, an explicit serial still picks one phone, while an unauthorized phone
        // is refused with advice to allow debugging.
        Assert.Equal("Tapped 1, 1.", await Tap("SECOND"));
        Assert.StartsWith("Phone 'LOCKED' is not ready: tap Allow", await Tap("LOCKED"));
        // Without serial and with no default set, the call is refused and lists the authorized
        // phones by model and serial; the unauthorized one is left out.
        Assert.Equal($"Several phones are connected: Pixel 7 ({AppFixture.Usb}), Pixel 7 (SECOND). Pass 'serial' to choose one.", await Tap());

        // Once defaultDevice names SECOND, a call without serial goes there, which the log shows
        // as a second tap on SECOND.
        await app.Client.PutAsJsonAsync("/api/settings", new JsonObject { ["pullFolder"] = app.PullDir, ["defaultDevice"] = "SECOND" });
        Assert.Equal("Tapped 1, 1.", await Tap());
        Assert.Equal($"SECOND input tap 1 1\nSECOND input tap 1 1\n", app.Log("input.log"));

        // When the only phone is unauthorized, the message says debugging is not yet allowed; with
        // no phones, it says none is connected.
        app.EditPhones(s => s["phones"] = new JsonArray(AppFixture.Phone(s, "LOCKED", "unauthorized")));
        Assert.StartsWith("The phone is connected but USB debugging is not allowed yet.", await Tap());
        app.EditPhones(s => s["phones"] = new JsonArray());
        Assert.StartsWith("No phone is connected.", await Tap());
    }

    [Fact]
    public async Task Each_call_leaves_an_activity_row_and_event()
    {
        // A failing call still records an activity row with ok false, and NextEventAsync returns
        // the row sent with the activity event.
        var row = await app.NextEventAsync("activity", () => app.ToolAsync("phone_key", new { key = "menu" }));
        Assert.Equal("phone_key", row.GetProperty("tool").GetString());
        Assert.False(row.GetProperty("ok").GetBoolean());

        // The newest row comes first, so item 0 is the row just made, with the phone's serial and
        // the arguments as key=value details.
        var list = await app.Client.GetFromJsonAsync<JsonElement>("/api/activity");
        Assert.Equal(row.GetProperty("id").GetInt64(), list[0].GetProperty("id").GetInt64());
        Assert.Equal(AppFixture.Usb, list[0].GetProperty("device").GetString());
        Assert.Equal("key=menu", list[0].GetProperty("details").GetString());
    }

    [Fact]
    public async Task The_tracker_lists_a_new_phone_and_sends_a_devices_event()
    {
        // Adding an offline phone makes the tracker send a devices event, and the predicate waits
        // for the list that holds both phones.
        var devices = await app.NextEventAsync("devices", () =>
        {
            app.EditPhones(s => s["phones"]!.AsArray().Add(AppFixture.Phone(s, "EMU3", "offline")));
            return Task.CompletedTask;
        }, d => d.GetArrayLength() == 2);
        // The offline state shows as the text Offline, and /api/devices lists the new phone
        // second.
        Assert.Equal("Offline", devices[1].GetProperty("stateText").GetString());

        var listed = await app.Client.GetFromJsonAsync<JsonElement>("/api/devices");
        Assert.Equal("EMU3", listed[1].GetProperty("serial").GetString());
    }
}
