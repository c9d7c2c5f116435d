/*
 * Tests DispatcherBuilder routing and reply handling without a web host. Handlers are registered
 * by exact path, by a DispatchAction type resolved from the scope passed to Dispatch, or by
 * regular expression, and each reply is read back as JSON text. A second test shows that a handler
 * can hold its reply open with Delay and finish it from another task.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Velravo.WebApp;
using Xunit;

namespace Velravo.WebApp.Tests
{
    public class DispatcherTests
    {
        /// <summary>
        /// Reads the text field from the deserialized request body and echoes it back through Ok.
        /// </summary>
        class EchoAction : DispatchAction
        {
            public override Task Handle(DispatchRequest req, DispatchResponse res)
            {
                return Ok(res, new { Echo = (string)Deserialize(req)["text"] });
            }
        }

        static Stream Body(string json) => new MemoryStream(Encoding.UTF8.GetBytes(json));

        [Fact]
        public async Task RoutesByPathRegexAndType()
        {
            // EchoAction must be registered, because type handlers are resolved from the service
            // provider given to Dispatch.
            using var services = new ServiceCollection().AddScoped<EchoAction>().BuildServiceProvider();
            var dispatcher = new DispatcherBuilder()
                .AddHandler("/_command/v1/sysinfo", (req, res) => { res.SetHandled(new { Name = "path" }); return Task.CompletedTask; })
                .AddHandler<EchoAction>("/_command/v1/echo")
                .AddHandler(@"^/_command/v1/auth/", (req, res) => { res.SetHandled(new { Name = req.Path }); return Task.CompletedTask; }, isRegexp: true)
                .Build();
            using var scope = services.CreateScope();

            // A null body is accepted for handlers that do not read it.
            var byPath = await dispatcher.Dispatch("GET", "/_command/v1/sysinfo", null, scope.ServiceProvider);
            var byType = await dispatcher.Dispatch("GET", "/_command/v1/echo", Body("{\"text\":\"hi\"}"), scope.ServiceProvider);
            var byRegex = await dispatcher.Dispatch("GET", "/_command/v1/auth/check", null, scope.ServiceProvider);

            // Anonymous-object properties come out camel-cased, so Name becomes name.
            Assert.Equal("{\"name\":\"path\"}", byPath.GetReasponseStreamAsString());
            Assert.Equal("application/json", byType.MimeType);
            Assert.Equal("{\"echo\":\"hi\"}", byType.GetReasponseStreamAsString());
            Assert.Equal("{\"name\":\"/_command/v1/auth/check\"}", byRegex.GetReasponseStreamAsString());
            // A path that matches no handler gives null rather than an error reply.
            Assert.Null(await dispatcher.Dispatch("GET", "/_command/v1/unknown", null, scope.ServiceProvider));
        }

        [Fact]
        public async Task DelayedReplyCompletes()
        {
            var dispatcher = new DispatcherBuilder()
                .AddHandler("/_command/v1/sync", (req, res) =>
                {
                    // Delay makes Dispatch wait past the handler's return; the reply is finished
                    // on the background task about 50 ms later.
                    res.Delay();
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(50);
                        res.SetHandled(new { Done = true });
                        // SetComplete releases the waiting Dispatch; SetHandled comes first so the
                        // body is in place when Dispatch returns.
                        res.SetComplete();
                    });
                    return Task.CompletedTask;
                })
                .Build();
            // An empty provider suffices, since the lambda handler resolves nothing.
            using var services = new ServiceCollection().BuildServiceProvider();

            var res = await dispatcher.Dispatch("GET", "/_command/v1/sync", null, services);

            Assert.True(res.IsHandled);
            Assert.Equal("{\"done\":true}", res.GetReasponseStreamAsString());
        }
    }
}
