/*
 * Serves Model Context Protocol requests over JSON-RPC by turning tool calls into phone actions on
 * PhoneService and recording each call in the activity log. HandleAsync reads the method and id,
 * drops notifications, and routes initialize, ping, tools/list and tools/call, turning
 * cancellations and unexpected exceptions into JSON-RPC error objects. Catalog builds the tool
 * list from the permission flags in the settings. CallToolAsync checks that list again before
 * running anything, so a tool whose permission is off cannot be called by name. It then resolves
 * the serial, dispatches to RunAsync by tool name, and reports expected failures as tool results
 * with isError set so the model sees the message.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenriVia.Activity;
using FenriVia.Adb;
using FenriVia.Config;
using FenriVia.Live;

namespace FenriVia.Mcp;

/// <summary>
/// Answers Model Context Protocol (JSON-RPC) requests by driving the phone through
/// <see cref="PhoneService"/>.
/// </summary>
public sealed class McpServer
{
    /// <summary>
    /// Protocol version returned by initialize when the client sends none; a version the client
    /// does send is echoed back unchanged.
    /// </summary>
    private const string DefaultProtocol = "2024-11-05";

    /// <summary>
    /// Collaborators supplied by the constructor; the class has no other instance fields, so every
    /// request works only through these.
    /// </summary>
    private readonly PhoneService _phone;
    private readonly ScrcpyLauncher _scrcpy;
    private readonly SettingsStore _settings;
    private readonly ActivityLog _activity;
    private readonly ILogger<McpServer> _log;

    public McpServer(PhoneService phone, ScrcpyLauncher scrcpy, SettingsStore settings,
        ActivityLog activity, ILogger<McpServer> log)
    {
        _phone = phone;
        _scrcpy = scrcpy;
        _settings = settings;
        _activity = activity;
        _log = log;
    }

    /// <summary>Answers one JSON-RPC message; <c>null</c> for notifications, which carry no id.</summary>
    public async Task<object?> HandleAsync(JsonElement request, CancellationToken ct)
    {
        // A missing or non-string method becomes the empty string, which falls to the
        // unsupported-method branch below.
        var method = Str(request, "method") ?? "";
        // A JSON null id counts as absent, so such a request is treated like a notification.
        // Numeric ids are kept as long and others read as strings, so the reply carries the id
        // back in the JSON type the client used.
        var hasId = request.TryGetProperty("id", out var idElement) && idElement.ValueKind != JsonValueKind.Null;
        object? id = hasId
            ? idElement.ValueKind == JsonValueKind.Number ? idElement.GetInt64() : idElement.GetString()
            : null;

        // Returning before the try also means a notification's method is never run, tools/call
        // included.
        if (!hasId)
            return null;                           // notifications get no answer

        try
        {
            // tools/call answers with a result even when the tool failed, because CallToolAsync
            // puts expected failures inside the result with isError set. -32601 is the JSON-RPC
            // code for an unknown method.
            return method switch
            {
                "initialize" => Result(id, Initialize(request)),
                "ping" => Result(id, new { }),
                "tools/list" => Result(id, new { tools = Catalog() }),
                "tools/call" => Result(id, await CallToolAsync(request, ct)),
                _ => Error(id, -32601, $"Method '{method}' is not supported."),
            };
        }
        catch (OperationCanceledException)
        {
            // -32001 lies in the range JSON-RPC reserves for server-defined errors; CallToolAsync
            // rethrows cancellation so that it ends up here.
            return Error(id, -32001, "The call was cancelled.");
        }
        catch (Exception ex)
        {
            // Exceptions that CallToolAsync does not turn into a tool result, such as types
            // outside its filter, arrive here, are logged and are returned as -32603, the JSON-RPC
            // internal error code, carrying the exception message.
            _log.LogWarning(ex, "MCP '{Method}' basarisiz.", method);
            return Error(id, -32603, ex.Message);
        }
    }

    private static object Initialize(JsonElement request)
    {
        // Reads params.protocolVersion only if params exists; Str returns null when params is not
        // an object or the version is not a string, and an empty or whitespace version also falls
        // back to DefaultProtocol.
        var requested = request.TryGetProperty("params", out var p) ? Str(p, "protocolVersion") : null;
        return new
        {
            protocolVersion = string.IsNullOrWhiteSpace(requested) ? DefaultProtocol : requested,
            capabilities = new { tools = new { } },
            serverInfo = new { name = "fenrivia", version = AppInfo.Version },
            instructions =
"Controls an Android phone connected to this computer. Typical loop: phone_screenshot to " +
"look, phone_ui_dump to get exact element positions, then phone_tap / phone_tap_text / " +
"phone_swipe / phone_type, then phone_screenshot again to check the result. Coordinates " +
"are pixels of the screenshot.",
        };
    }

    /// <summary>
    /// JSON-RPC success envelope; id is the long or string read by HandleAsync, so it serializes
    /// with its original JSON type.
    /// </summary>
    private static object Result(object? id, object payload)
        => new { jsonrpc = "2.0", id, result = payload };

    /// <summary>
    /// Error envelope: code and message sit inside an error object in place of result, since a
    /// JSON-RPC 2.0 response carries one or the other.
    /// </summary>
    private static object Error(object? id, int code, string message)
        => new { jsonrpc = "2.0", id, error = new { code, message } };

    // --- tool catalog ---

    /// <summary>
    /// Only the tools the user has allowed are offered: a disallowed tool is absent from the
    /// catalog, so no client can see it, let alone call it.
    /// </summary>
    public List<McpTool> Catalog()
    {
        // Permissions are read on every call, so both tools/list and tools/call see the settings
        // as they are at that request.
        var perm = _settings.Get().Permissions;
        var list = new List<McpTool>();

        // Each block adds tools only when its flag is set; Touch and Apps each gate several tools,
        // and each schema lists as required exactly the arguments RunAsync reads with Required or
        // Int.
        if (perm.DeviceInfo)
            Add(list, "phone_list",
                "Phones connected to this computer: serial, model, Android version, screen size, " +
                "state (device = ready, unauthorized = waiting for the Allow prompt, offline) and " +
                "connection (USB or Wi-Fi).",
                Schema());
        if (perm.ScreenCapture)
            Add(list, "phone_screenshot",
                "Take a full-size PNG screenshot of the phone screen. Its pixel coordinates are the " +
                "ones phone_tap and phone_swipe use.",
                Schema(new { serial = SerialProp }));
        if (perm.ReadScreen)
            Add(list, "phone_ui_dump",
                "List the elements on the phone screen (text, description, resource id, class, " +
                "clickable) with their bounds and center point. Use the center with phone_tap. Fails " +
                "while the screen is animating (for example a playing video); try again or use a screenshot.",
                Schema(new { serial = SerialProp }));
        if (perm.Touch)
        {
            Add(list, "phone_tap",
                "Tap the phone screen at x, y (screenshot pixels).",
                Schema(new { serial = SerialProp, x = new { type = "integer" }, y = new { type = "integer" } },
                    new[] { "x", "y" }));

            Add(list, "phone_tap_text",
                "Find an element by its visible text or description and tap its center. An exact match " +
                "(case-insensitive) is preferred, otherwise an element containing the text. If more than " +
                "one element matches, nothing is tapped and the matches are returned with their centers " +
                "so you can use phone_tap.",
                Schema(new { serial = SerialProp, text = new { type = "string" } }, new[] { "text" }));

            Add(list, "phone_long_press",
                "Press and hold at x, y.",
                Schema(new
                    {
                        serial = SerialProp, x = new { type = "integer" }, y = new { type = "integer" },
                        ms = new { type = "integer", description = "Hold time in milliseconds (default 800)." }
                    },
                    new[] { "x", "y" }));

            Add(list, "phone_swipe",
                "Swipe from x1, y1 to x2, y2. To scroll a list down, swipe from bottom to top.",
                Schema(new
                    {
                        serial = SerialProp,
                        x1 = new { type = "integer" }, y1 = new { type = "integer" },
                        x2 = new { type = "integer" }, y2 = new { type = "integer" },
                        ms = new { type = "integer", description = "Swipe duration in milliseconds (default 300)." }
                    },
                    new[] { "x1", "y1", "x2", "y2" }));
        }
        if (perm.TypeText)
            Add(list, "phone_type",
                "Type text into the focused field. Plain ASCII only (no accented or Turkish characters). " +
                "Tap the field first. Use phone_key enter for a new line or to submit.",
                Schema(new { serial = SerialProp, text = new { type = "string" } }, new[] { "text" }));
        // The key enum advertises the names in PhoneService.KeyCodes; the @ prefix lets the C#
        // keyword be used, so the schema member is named enum. RunAsync itself passes the key
        // string to KeyAsync as given.
        if (perm.Keys)
            Add(list, "phone_key",
                "Press a hardware or system key.",
                Schema(new
                    {
                        serial = SerialProp,
                        key = new { type = "string", @enum = PhoneService.KeyCodes.Keys.ToArray() }
                    },
                    new[] { "key" }));
        if (perm.Apps)
        {
            Add(list, "phone_app_launch",
                "Open an app by its package name (for example com.instagram.android).",
                Schema(new { serial = SerialProp, package = new { type = "string" } }, new[] { "package" }));
            Add(list, "phone_apps_list",
                "List installed apps (package names, user-installed only).",
                Schema(new
                {
                    serial = SerialProp,
                    filter = new { type = "string", description = "Only packages containing this text." }
                }));
        }
        // Stream names come from PhoneService.Streams; level is optional and RunAsync passes null
        // for it when it is omitted.
        if (perm.Volume)
            Add(list, "phone_volume",
                "Read the volume of a stream, or set it when level is given. Levels are steps (the range " +
                "is returned, for example 0..15).",
                Schema(new
                    {
                        serial = SerialProp,
                        stream = new { type = "string", @enum = PhoneService.Streams.Keys.ToArray() },
                        level = new { type = "integer", description = "New level in steps. Omit to only read it." }
                    },
                    new[] { "stream" }));
        if (perm.PullFiles)
            Add(list, "phone_file_pull",
                "Copy a file or folder from the phone to this computer. Without local_path it goes to the " +
                "download folder set in FenriVia settings.",
                Schema(new
                    {
                        serial = SerialProp,
                        remote_path = new { type = "string", description = "Path on the phone, for example " +
                            "/sdcard/DCIM/Camera/video.mp4." },
                        local_path = new { type = "string", description = "File or folder on this computer (optional)." }
                    },
                    new[] { "remote_path" }));
        if (perm.PushFiles)
            Add(list, "phone_file_push",
                "Copy a file or folder from this computer to the phone.",
                Schema(new
                    {
                        serial = SerialProp,
                        local_path = new { type = "string", description = "File or folder on this computer." },
                        remote_path = new { type = "string", description = "Destination on the phone, for example /sdcard/Download/." }
                    },
                    new[] { "local_path", "remote_path" }));
        if (perm.LiveScreen)
            Add(list, "phone_screen_live",
                "Open a live mirror window of the phone on this computer's screen (scrcpy) that the " +
                "user can watch and control with mouse and keyboard.",
                Schema(new { serial = SerialProp }));

        return list;
    }

    private async Task<object> CallToolAsync(JsonElement request, CancellationToken ct)
    {
        // When params is missing, p stays default(JsonElement), whose ValueKind is Undefined; the
        // Object checks then yield an empty name and the call is rejected as an unknown tool.
        var p = request.TryGetProperty("params", out var pp) ? pp : default;
        var name = p.ValueKind == JsonValueKind.Object ? Str(p, "name") ?? "" : "";
        // Arguments default to an Undefined element as well; every argument helper checks for an
        // object first, so a call without arguments reads each one as absent instead of throwing.
        var args = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object
            ? a : default(JsonElement);

        // Looking the name up in a fresh Catalog ties calls to the same permission check as
        // tools/list: a disallowed or misspelled tool gets the same Unknown tool result and writes
        // no activity row.
        if (Catalog().All(t => t.Name != name))
            return ToolError($"Unknown tool '{name}'.");

        // Timing starts before serial resolution, so the logged duration covers resolution as well
        // as the tool run.
        var sw = Stopwatch.StartNew();
        string? serial = null;
        try
        {
            // phone_list covers all phones and skips resolution; every other tool passes its
            // optional serial argument to ResolveSerialAsync. RunAsync then receives the empty
            // string for phone_list.
            serial = name == "phone_list" ? null : await _phone.ResolveSerialAsync(Str(args, "serial"), ct);
            var (content, detail) = await RunAsync(name, serial ?? "", args, ct);

            // The serial is passed to the log separately, which is why Details leaves it out of
            // the argument summary.
            _activity.Add(name, serial, Details(name, args), ok: true, detail, sw.ElapsedMilliseconds);
            return new { content, isError = false };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is AdbException or ArgumentException or IOException
                                       or UnauthorizedAccessException or FormatException or InvalidOperationException)
        {
            // Tool failures are reported as tool results (not JSON-RPC errors) so the model can react.
            _activity.Add(name, serial, Details(name, args), ok: false, ex.Message, sw.ElapsedMilliseconds);
            // Only the filtered exception types reach this point; anything else skips the activity
            // log and reaches HandleAsync as a -32603 error. If resolving the serial itself
            // failed, the log row has a null serial.
            return ToolError(ex.Message);
        }
    }

    /// <summary>
    /// Runs one tool and returns the MCP content blocks for the reply with a short detail string
    /// for the activity log. Bad arguments surface as ArgumentException from Required and Int, and
    /// no-match results as AdbException; CallToolAsync turns both into tool errors.
    /// </summary>
    private async Task<(object[] Content, string? Detail)> RunAsync(
        string name, string serial, JsonElement args, CancellationToken ct)
    {
        switch (name)
        {
            case "phone_list":
            {
                var list = await _phone.ListAsync(ct);
                // Projects each device onto the listed fields with lowercase names before
                // serializing it as indented JSON text.
                var view = list.Select(d => new
                {
                    serial = d.Serial, state = d.State, connection = d.Connection,
                    manufacturer = d.Manufacturer, model = d.Model, android = d.Android, resolution = d.Resolution
                });
                return (Text(JsonSerializer.Serialize(view, Json.Indented)), $"{list.Count} phone(s)");
            }
            case "phone_screenshot":
            {
                var (png, w, h) = await _phone.ScreenshotAsync(serial, ct);
                // Model lookup is best effort: SafeInfo returns null on AdbException, and the
                // caption then names the phone by its serial.
                var info = await SafeInfo(serial, ct);
                // The reply has two content blocks, the base64 PNG as an image and a caption with
                // its pixel size; the detail uses integer division, so a 250000-byte image logs as
                // 244 KB.
                return (new object[]
                    {
                        new { type = "image", data = Convert.ToBase64String(png), mimeType = "image/png" },
                        new
                        {
                            type = "text",
                            text = $"Screenshot of {info?.Model ?? serial} ({serial}): {w}x{h} px. " +
                                   "Tap and swipe coordinates use these pixels."
                        },
                    },
                    $"{w}x{h}, {png.Length / 1024} KB");
            }
            case "phone_ui_dump":
            {
                var elements = await _phone.UiDumpAsync(serial, ct);
                return (Text(JsonSerializer.Serialize(elements, Json.Indented)), $"{elements.Count} element(s)");
            }
            case "phone_tap":
            {
                // Int throws ArgumentException when x or y is missing, fractional or outside int
                // range, so no tap is sent with a partial position.
                var x = Int(args, "x");
                var y = Int(args, "y");
                await _phone.TapAsync(serial, x, y, ct);
                return (Text($"Tapped {x}, {y}."), $"{x}, {y}");
            }
            case "phone_tap_text":
            {
                var text = Required(args, "text");
                // TapTextAsync yields either the tapped element or null with the candidate
                // matches, giving three outcomes: a tap, no match, or several matches.
                var (element, matches) = await _phone.TapTextAsync(serial, text, ct);
                if (element is not null)
                    return (Text($"Tapped \"{element.Text ?? element.Description}\" at {element.Center.X}, {element.Center.Y}."),
                        $"{element.Center.X}, {element.Center.Y}");

                // Both failure branches throw AdbException so the message, match listing included,
                // reaches the model as a tool error, not a JSON-RPC error.
                if (matches.Count == 0)
                    throw new AdbException($"No element with the text \"{text}\" is on the screen. " +
                                           "Use phone_ui_dump or phone_screenshot to see what is there.");

                // Each match is listed with its text, description and center so the model can pick
                // one and call phone_tap at that point.
                var listing = JsonSerializer.Serialize(matches.Select(m => new { text = m.Text, description = m.Description, m.Center }), Json.Indented);
                throw new AdbException($"{matches.Count} elements match \"{text}\", nothing was tapped. " +
                                       $"Pick one and use phone_tap with its center:\n{listing}");
            }
            case "phone_long_press":
            {
                var x = Int(args, "x");
                var y = Int(args, "y");
                // 800 ms here and 300 ms for swipes are the defaults the schemas describe; a
                // string such as "1200" is accepted too because OptInt parses numeric strings.
                var ms = OptInt(args, "ms") ?? 800;
                await _phone.LongPressAsync(serial, x, y, ms, ct);
                return (Text($"Pressed {x}, {y} for {ms} ms."), $"{x}, {y}, {ms} ms");
            }
            case "phone_swipe":
            {
                var x1 = Int(args, "x1");
                var y1 = Int(args, "y1");
                var x2 = Int(args, "x2");
                var y2 = Int(args, "y2");
                var ms = OptInt(args, "ms") ?? 300;
                await _phone.SwipeAsync(serial, x1, y1, x2, y2, ms, ct);
                return (Text($"Swiped {x1}, {y1} → {x2}, {y2} in {ms} ms."), $"{x1},{y1} → {x2},{y2}");
            }
            case "phone_type":
            {
                var text = Required(args, "text");
                await _phone.TypeAsync(serial, text, ct);
                // The detail logs only the character count, but Details still records the text
                // itself, cut to 80 characters, in the activity row.
                return (Text($"Typed {text.Length} character(s)."), $"{text.Length} chars");
            }
            case "phone_key":
            {
                var key = Required(args, "key");
                await _phone.KeyAsync(serial, key, ct);
                return (Text($"Pressed {key}."), key);
            }
            case "phone_app_launch":
            {
                var package = Required(args, "package");
                await _phone.LaunchAsync(serial, package, ct);
                return (Text($"Opened {package}."), package);
            }
            case "phone_apps_list":
            {
                // filter is optional; a missing or non-string filter reaches AppsAsync as null.
                var packages = await _phone.AppsAsync(serial, Str(args, "filter"), ct);
                return (Text(packages.Count == 0 ? "No matching apps." : string.Join("\n", packages)),
                    $"{packages.Count} app(s)");
            }
            case "phone_volume":
            {
                var stream = Required(args, "stream");
                // level is null when omitted, which the tool description treats as a read; the
                // reply reports the resulting level and the stream's min..max range either way.
                var (level, min, max) = await _phone.VolumeAsync(serial, stream, OptInt(args, "level"), ct);
                return (Text($"{stream} volume is {level} (range {min}..{max})."), $"{stream} {level}/{max}");
            }
            case "phone_file_pull":
            {
                // local_path is optional and passed as null when absent; PullAsync returns the
                // path it saved to, which is echoed to the model and logged.
                var local = await _phone.PullAsync(serial, Required(args, "remote_path"), Str(args, "local_path"), ct);
                return (Text($"Saved to {local}"), local);
            }
            case "phone_file_push":
            {
                var local = Required(args, "local_path");
                var remote = Required(args, "remote_path");
                await _phone.PushAsync(serial, local, remote, ct);
                return (Text($"Copied {local} to {remote} on the phone."), remote);
            }
            case "phone_screen_live":
            {
                var info = await SafeInfo(serial, ct);
                // Open returns false when a mirror window is already open, and that case is
                // reported as a normal result, not an error.
                var opened = _scrcpy.Open(serial, info?.Model);
                return (Text(opened
                        ? "The live screen window is open on this computer."
                        : "The live screen window is already open."),
                    opened ? "opened" : "already open");
            }
            default:
                // Reached only if a catalog name has no case here; throwing AdbException keeps it
                // a tool error.
                throw new AdbException($"Unknown tool '{name}'.");
        }
    }

    /// <summary>
    /// Device info is used only for captions and the window title; an AdbException yields null so
    /// that lookup never fails the tool, while other exceptions still propagate.
    /// </summary>
    private async Task<DeviceInfo?> SafeInfo(string serial, CancellationToken ct)
    {
        try { return await _phone.GetInfoAsync(serial, ct); } catch (AdbException) { return null; }
    }

    // --- helpers ---

    private static object[] Text(string text) => new object[] { new { type = "text", text } };

    /// <summary>
    /// Tool-level failure: a normal MCP tool result with isError true, which HandleAsync still
    /// wraps in a JSON-RPC result.
    /// </summary>
    private static object ToolError(string message)
        => new { content = Text(message), isError = true };

    /// <summary>What a call was about: its arguments, serial excluded (it is on every row already).</summary>
    private static string? Details(string tool, JsonElement args)
    {
        // Example: {"serial":"A1","x":10,"text":"hi"} becomes x=10, text=hi. Strings are shown
        // unquoted and other values as raw JSON, so nested objects and arrays appear verbatim.
        if (args.ValueKind != JsonValueKind.Object) return null;

        var parts = new List<string>();
        foreach (var prop in args.EnumerateObject())
        {
            if (prop.Name == "serial") continue;
            var value = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() ?? ""
                : prop.Value.GetRawText();
            // A 100-character value keeps its first 77 characters and gains an ellipsis, 78
            // characters in all.
            if (value.Length > 80) value = value[..77] + "…";
            parts.Add($"{prop.Name}={value}");
        }
        // Null when arguments were absent or held only the serial.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Yields null for a missing property, a non-string value such as a number, or when e is not an
    /// object, including the Undefined default element.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static string Required(JsonElement e, string name)
    {
        var v = Str(e, name);
        // An empty string counts as missing, so required text arguments never reach PhoneService
        // empty.
        if (string.IsNullOrEmpty(v))
            throw new ArgumentException($"'{name}' is required.");
        return v;
    }

    private static int? OptInt(JsonElement e, string name)
    {
        // Accepts a JSON integer or a numeric string: 5 and "5" both give 5, while 5.5, "abc" or a
        // value beyond int range give null, which callers treat as absent.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>
    /// Turns an absent or unreadable number into ArgumentException, which CallToolAsync reports as
    /// a tool error.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => OptInt(e, name) ?? throw new ArgumentException($"'{name}' is required and must be a whole number.");

    // --- schema building ---

    private static readonly object SerialProp = new
    {
        type = "string",
        description = "Phone serial from phone_list. Optional when only one phone is connected or a default phone is set."
    };

    /// <summary>
    /// Each McpTool pairs the name, description and schema that tools/list returns; CallToolAsync
    /// matches calls against its Name.
    /// </summary>
    private static void Add(List<McpTool> list, string name, string description, object schema)
        => list.Add(new McpTool(name, description, schema));

    /// <summary>
    /// Builds the JSON Schema for a tool's input; a tool without arguments still gets an empty
    /// properties object and an empty required array, so every schema carries both members.
    /// </summary>
    private static object Schema(object? properties = null, string[]? required = null)
        => new { type = "object", properties = properties ?? new { }, required = required ?? Array.Empty<string>() };
}
