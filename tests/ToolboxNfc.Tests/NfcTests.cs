using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using GarlaVia;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace ToolboxNfc.Tests
{
    /// <summary>
    /// The NFC jobs of the ToolboxNfc app through the runner: the page asks to read or write, then a tag
    /// (a copy of a sample of stubs/AndroidHost/samples) comes near.
    /// </summary>
    public class NfcTests
    {
        /// <summary>
        /// The app answers these URLs, and its output logs each reply as "= 200 application/json "
        /// followed by the URL, which is how the helpers find replies.
        /// </summary>
        const string Command = "http://localhost/_command/v1/";

        static readonly string Samples = Path.Combine(RepositoryRoot(), "stubs", "AndroidHost", "samples");

        /// <summary>
        /// Walks up from the build output until it reaches the folder that holds Velravo.slnx.
        /// </summary>
        static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A copy of the family's sample tag, as writes are saved to the tag's file.</summary>
        static string Tag(string family)
        {
            // A Guid in the name keeps concurrent tests and repeated runs from sharing a tag file.
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "tags")).FullName, $"tag-{family}-{Guid.NewGuid():N}.json");
            File.Copy(Path.Combine(Samples, $"tag-{family}.json"), file);
            return file;
        }

        /// <summary>
        /// Trimmed so that surrounding whitespace in the sample file is not sent as part of the
        /// configuration.
        /// </summary>
        static string MeterConfiguration(string family) => File.ReadAllText(Path.Combine(Samples, $"config-{family}.json")).Trim();

        static AppHost Start()
        {
            var app = new AppHost("ToolboxNfc");
            // Waits for the page's startup commit before sending anything, then enables NFC and
            // waits for its reply so that tags go to the app.
            app.WaitFor("window.storeCommit('setDoResumeCheck', true)");
            app.Expect(Command + "nfc/enable", "= 200 application/json " + Command + "nfc/enable");
            return app;
        }

        /// <summary>
        /// Sends the page's request, brings the tag near a moment after the app has taken the request,
        /// and gives the command id and result of the reply.
        /// </summary>
        static (int id, string result) Nfc(AppHost app, string path, object request, string tag)
        {
            // The request is serialized here, so D receives a string and uses it unchanged.
            var url = Command + path + D(JsonSerializer.Serialize(request));
            var taken = "Intercepted command/content URL: " + Command + path;
            // Split gives occurrences plus one, so count is the occurrence this request will
            // produce; for a first request to a path, Length is 1. The same count then selects
            // this reply in Reply.
            var count = app.Output.Split(taken).Length;
            app.Send(url);
            app.WaitFor(taken, count);
            // The tag is sent only after the interception line appears, plus a fixed one-second
            // pause.
            Thread.Sleep(1000);
            app.Send("nfc " + tag);
            var reply = Reply(app, url, count);
            return ((int)reply["data"]["id"], (string)reply["data"]["result"]);
        }

        /// <summary>The body of the count-th reply to the URL (the app's log lines may come before it).</summary>
        static JsonNode Reply(AppHost app, string url, int count)
        {
            string body;
            // The split on the URL plus a newline leaves the text after the count-th reply at
            // index count; its first line starting with "{" is the body, because log lines may
            // come first. Until the body line arrives, the lookup gives null and the loop retries
            // every 100 ms.
            while ((body = app.WaitFor("= 200 application/json " + url, count).Split("= 200 application/json " + url + "\n").ElementAtOrDefault(count)?.Split('\n').FirstOrDefault(x => x.StartsWith("{"))) == null)
                Thread.Sleep(100);
            return JsonNode.Parse(body);
        }

        /// <summary>The command as the page gets it over /_graph.</summary>
        static JsonNode GraphCommand(AppHost app, int id)
        {
            // Doubled braces in the interpolated string produce literal GraphQL braces around the
            // inserted id.
            var url = "http://localhost/_graph" + D(JsonSerializer.Serialize(new { query = $"{{ command(id: {id}) {{ id deviceTag status type payload serialNumber }} }}" }));
            app.Send(url);
            // Each test fetches a given command id once, so the first reply to this URL is the
            // right one.
            return Reply(app, url, 1)["data"]["command"];
        }

        /// <summary>
        /// Each row gives the sample family, the device tag sent to the page (meters use a longer
        /// tag), and a fragment the stored payload must contain.
        /// </summary>
        public static TheoryData<string, string, string> Reads => new TheoryData<string, string, string>
        {
            { "1251", "1251", "\"programType\":\"Weekly\"" },
            { "1261", "1261", "\"time\":\"07:30\"" },
            { "1281", "1281", "\"offsetDusk\":150" },
            { "12A1", "12A1", "\"latitude\":45" },
            { "12A4", "12A4", "\"city\":\"Toronto\"" },
            { "8402", "8402", "\"function\":\"GI\"" },
            { "7051", "7051", "\"superiorThreshold\":100" },
            { "7M24", "7M2482300110", "\"serialNumber\":\"24000001\"" },
            { "7M38", "7M3884000112", "\"serialNumber\":\"38000001\"" },
        };

        [Theory]
        [MemberData(nameof(Reads))]
        public void ReadGivesTheTagsConfiguration(string family, string deviceTag, string expected)
        {
            using var app = Start();

            // A meter read also needs the meter's configuration sent along; the other families
            // send null.
            var configuration = family.StartsWith("7M") ? MeterConfiguration(family) : null;
            var (id, result) = Nfc(app, "nfc/read", new { deviceTag, configuration }, Tag(family));

            Assert.Equal("Done", result);
            var command = GraphCommand(app, id);
            Assert.Equal("Done", (string)command["status"]);
            Assert.Equal(deviceTag, (string)command["deviceTag"]);
            Assert.Contains(expected, (string)command["payload"]);
        }

        /// <summary>
        /// Configurations are written with single quotes and turned into double quotes before
        /// sending; the Type decodes the tag's memory. Meter rows leave both null, so their
        /// configuration comes from the edited sample instead.
        /// </summary>
        public static TheoryData<string, string, string, Type> Writes => new TheoryData<string, string, string, Type>
        {
            { "1251", "1251", "{'programType':'Weekly','timezone':'Europe','dailyProgram':{'intervals':[{'from':'06:00','to':'08:30'}]},'weeklyProgram':[" +
                "{'day':'Saturday','intervals':[]},{'day':'Sunday','intervals':[]},{'day':'Monday','intervals':[{'from':'06:00','to':'08:00'}]}," +
                "{'day':'Tuesday','intervals':[]},{'day':'Wednesday','intervals':[]},{'day':'Thursday','intervals':[]},{'day':'Friday','intervals':[{'from':'18:00','to':'19:30'}]}]}", typeof(Device1251Serializer) },
            { "1261", "1261", "{'timezone':'Brazil','holiday':{'dayOn':10,'dayOff':1,'monthOn':8,'monthOff':8}," +
                "'clockEvents':[{'type':'On','time':'06:45','weekDays':['Monday','Friday']}],'pulseEvents':[{'duration':120,'time':'12:00','weekDays':['Sunday']}]}", typeof(Device126xSerializer) },
            { "1281", "1281", "{'timezone':'Europe','locationType':'ZipCode','country':'Italy','zipCode':'20','offsetDawn':-20,'offsetDusk':150}", typeof(Device1281Serializer) },
            { "12A1", "12A1", "{'locationType':'LatLng','latitude':41,'longitude':9,'timezoneOffset':1.0," +
                "'astroEvents':[{'type':'Off','offset':-15,'weekDays':['Saturday','Sunday']}],'clockEvents':[{'type':'On','time':'18:00','weekDays':['Monday']}],'pulseEvents':[]}", typeof(Device12AxSerializer) },
            { "12A4", "12A4", "{'locationType':'ZipCode','country':'Canada','city':'Toronto','latitude':44,'longitude':-79," +
                "'astroEvents':[{'type':'On','offset':10,'pwm':60,'weekDays':['Tuesday']}],'pwmEvents':[{'pwm':40,'time':'23:00','weekDays':['Tuesday']}]}", typeof(Device12A4Serializer) },
            { "8402", "8402", "{'channel1':{'function':'GI','t1':{'value':70,'scale':'Decisecond'},'t2':{'value':1200,'scale':'Second'},'countMode':'Decreasing','pauseEnabled':true,'resetEnabled':false}," +
                "'channel2':{'function':'PI','t1':{'value':600,'scale':'MinuteSecond'},'t2':{'value':36000,'scale':'HourMinute'},'countMode':'Increasing','pauseEnabled':false,'resetEnabled':true}}", typeof(Device8402Serializer) },
            { "7051", "7051", "{'function':'OC','superiorThreshold':120,'inferiorThreshold':20.0,'hysteresis':2,'inibitionTime':{'value':5,'scale':'Decisecond'},'delayTime':{'value':3,'scale':'Decisecond'}}", typeof(Device7051Serializer) },
            { "7M24", "7M2482300110", null, null },
            { "7M38", "7M3884000112", null, null },
        };

        /// <summary>
        /// A Finder device takes the written block at its write offset (it applies it itself, so the
        /// tag's state area is the device's); a meter's settings read back as written.
        /// </summary>
        [Theory]
        [MemberData(nameof(Writes))]
        public void WriteLeavesTheConfigurationOnTheTag(string family, string deviceTag, string configuration, Type serializerType)
        {
            using var app = Start();
            var tag = Tag(family);
            // On a meter, the first limit of each disabled group (2, and 3 and 4 on a 7M38) is enabled and set.
            configuration = configuration?.Replace('\'', '"') ?? MeterConfiguration(family).Replace("\"modbusAddress\":3", "\"modbusAddress\":7")
                .Replace("\"isEnabled\":false,\"index\":1,\"parameter\":0,\"function\":\"LT\",\"compareValue\":0.0,\"switchOnRelay\":false", "\"isEnabled\":true,\"index\":1,\"parameter\":5,\"function\":\"GT\",\"compareValue\":230.0,\"switchOnRelay\":true");

            // The write uses the tag copy made above, so the file can be inspected once the
            // command is done.
            var (id, result) = Nfc(app, "nfc/write", new { deviceTag, configuration, commandType = "Write", pin = (string)null }, tag);

            Assert.Equal("Done", result);
            if (serializerType != null)
            {
                var serializer = (DeviceNfcFinderSerializer)Activator.CreateInstance(serializerType);
                // The tag file stores its memory as an array of hex strings, which are joined and
                // decoded into bytes.
                var memory = Convert.FromHexString(string.Concat(JsonNode.Parse(File.ReadAllText(tag))["memory"].AsArray().Select(x => (string)x)));
                // WriteOffset and ConfigSize select the written block, and that block is decoded
                // against what was sent, after both are serialized the same way.
                var written = serializer.Deserialize(memory.AsSpan(serializer.WriteOffset, serializer.ConfigSize).ToArray(), deviceTag);
                Assert.Equal(JsonSupport.Serialize(serializer.JsonToData(configuration)), JsonSupport.Serialize(written));
            }
            else
            {
                (id, result) = Nfc(app, "nfc/read", new { deviceTag, configuration = MeterConfiguration(family) }, tag);
                // A meter is checked by reading the same tag back; only the Settings of the sent
                // and the read configurations are compared.
                Assert.Equal("Done", result);
                string Settings(string json) => JsonSupport.Serialize(JsonSupport.Deserialize<Device7M>(json).Data.Settings);
                Assert.Equal(Settings(configuration), Settings((string)GraphCommand(app, id)["payload"]));
            }
        }

        /// <summary>With NFC disabled, a tag brought near goes to the system, not to the app.</summary>
        [Fact]
        public void DisableLeavesTagsToTheSystem()
        {
            using var app = Start();

            app.Expect(Command + "nfc/disable", "= 200 application/json " + Command + "nfc/disable");
            // With NFC disabled, the test expects the host to log a TECH_DISCOVERED intent and
            // asserts that no setNfcRunning line appears.
            var output = app.Expect("nfc " + Tag("1281"), "intent: Intent { act=android.nfc.action.TECH_DISCOVERED");
            Assert.DoesNotContain("setNfcRunning", output);
        }

        /// <summary>A tag of another family than the page asked for gives the app's error, and nothing is written.</summary>
        [Fact]
        public void TagOfAnotherFamilyGivesAnError()
        {
            using var app = Start();
            var tag = Tag("1251");
            var before = File.ReadAllText(tag);

            // A 1251 tag is offered to a 1281 write and then to a meter read; the file's unchanged
            // text shows that neither job wrote.
            Assert.Equal("ErrorWrongDevice", Nfc(app, "nfc/write", new { deviceTag = "1281", configuration = "{}", commandType = "Write", pin = (string)null }, tag).result);
            Assert.Equal("ErrorRead", Nfc(app, "nfc/read", new { deviceTag = "7M2482300110", configuration = MeterConfiguration("7M24") }, tag).result);
            Assert.Equal(before, File.ReadAllText(tag));
        }

        /// <summary>A write the page sends without a configuration is refused, and its command is kept as an error.</summary>
        [Fact]
        public void RefusedCommandIsKeptAsAnError()
        {
            using var app = Start();

            // No tag is brought near, since the refusal comes with the reply; Call counts earlier
            // replies to this URL and waits for the next one.
            var reply = app.Call(Command + "nfc/write" + D(new { deviceTag = "1281", configuration = (string)null, commandType = "Write", pin = (string)null }));
            Assert.Equal("InvalidCommand", (string)reply["data"]["result"]);
            // The refused command is still stored and can be fetched over /_graph with the status
            // Error.
            Assert.Equal("Error", (string)GraphCommand(app, (int)reply["data"]["id"])["status"]);
        }
    }
}
