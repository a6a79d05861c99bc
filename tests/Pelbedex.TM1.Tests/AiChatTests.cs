using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Llm;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.API;
using ExcelDna.Integration;
using ExcelHost;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("Arc server")]
    public class AiChatTests
    {
        private readonly ArcServerFixture arc;

        public AiChatTests(ArcServerFixture arc)
        {
            this.arc = arc;
        }

        /// <summary>A tool that answers its "text" argument and keeps the calls it got.</summary>
        private class EchoTool : IToolExecutor
        {
            public readonly List<ToolCall> Calls = new List<ToolCall>();
            public bool Mutates;

            public IEnumerable<ToolDefinition> GetTools()
            {
                yield return new ToolDefinition
                {
                    Name = "echo",
                    Description = "Answers its text.",
                    Parameters = JObject.Parse("{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}}}"),
                    RequiresConfirmation = Mutates,
                };
            }

            public Task<ToolResult> ExecuteAsync(ToolCall call)
            {
                Calls.Add(call);
                return Task.FromResult(ToolResult.Ok((string)call.Arguments["text"]));
            }
        }

        private class Refuse : IConfirmationCallback
        {
            public Task<bool> ConfirmAsync(ToolCall call, ToolDefinition def) => Task.FromResult(false);
        }

        private (ChatOrchestrator, EchoTool) Chat(bool mutates = false)
        {
            var tool = new EchoTool { Mutates = mutates };
            var registry = new ToolRegistry();
            registry.Register(tool);
            return (new ChatOrchestrator(LlmClientFactory.Create(arc.Url), registry, new Refuse()) { PermissionMode = Prefs.ModeAsk }, tool);
        }

        [Fact]
        public async Task AChatTurnRunsTheToolCallOfTheReplyAndSendsItsResultBackForTheAnswer()
        {
            var (chat, tool) = Chat();
            var history = new ChatHistory();
            var streamed = "";
            await chat.SendAsync("Please call echo with text=hello", history, d => streamed += d);

            Assert.Equal("hello", (string)Assert.Single(tool.Calls).Arguments["text"]);
            Assert.Equal(new[] { ChatRole.User, ChatRole.Assistant, ChatRole.Tool, ChatRole.Assistant }, history.Messages.Select(m => m.Role).ToArray());
            Assert.Equal(tool.Calls[0].Id, history.Messages[2].ToolCallId);
            Assert.Equal("echo returned: hello", history.Messages[3].Content);
            Assert.Equal("echo returned: hello", streamed);
        }

        [Fact]
        public async Task AToolCallWrittenAsTextIsRecoveredRunAndReportedInASyntheticMessage()
        {
            var (chat, tool) = Chat();
            var history = new ChatHistory();
            await chat.SendAsync("<invoke name=\"echo\">{'text':'hi'}</invoke>", history, null);

            Assert.Equal("hi", (string)Assert.Single(tool.Calls).Arguments["text"]);
            ChatMessage nudge = history.Messages.Single(m => m.IsSynthetic);
            Assert.Contains(" - echo returned: hi\n", nudge.Content);
            Assert.Equal("You said: " + nudge.Content, history.Messages.Last().Content);
        }

        [Fact]
        public async Task AChangingToolCallTheUserRefusesIsNotRunAndTheModelIsToldSo()
        {
            var (chat, tool) = Chat(mutates: true);
            var history = new ChatHistory();
            await chat.SendAsync("call echo text=x", history, null);

            Assert.Empty(tool.Calls);
            Assert.Equal("User denied the tool call. The tool was not executed.", history.Messages[2].Content);
            Assert.Equal("echo returned: User denied the tool call. The tool was not executed.", history.Messages[3].Content);
        }

        [Fact]
        public async Task AServerErrorEndsTheTurnWithTheStatusAndNoReply()
        {
            var history = new ChatHistory();
            var chat = new ChatOrchestrator(LlmClientFactory.Create(arc.Url + "missing/"), new ToolRegistry(), new Refuse());
            Exception error = await Assert.ThrowsAsync<Exception>(() => chat.SendAsync("hello", history, null));
            Assert.Contains("returned an error: 404", error.Message);
            Assert.Single(history.Messages);
        }

        [Fact]
        public void ThePayloadCarriesTheLastUserTextTheEarlierTurnsTheLatestToolRoundAndTheSchemas()
        {
            var call = new ToolCall { Id = "c1", Name = "echo", Arguments = new JObject { ["text"] = "a" } };
            var request = new ChatRequest
            {
                Temperature = 0.5f,
                Tools = new List<ToolDefinition> { new ToolDefinition { Name = "echo", Parameters = new JObject() } },
                Messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = ChatRole.System, Content = "be brief" },
                    new ChatMessage { Role = ChatRole.User, Content = "first" },
                    new ChatMessage { Role = ChatRole.Assistant, Content = "answer" },
                    new ChatMessage { Role = ChatRole.User, Content = "second" },
                    new ChatMessage { Role = ChatRole.Assistant, ToolCalls = new List<ToolCall> { call } },
                    new ChatMessage { Role = ChatRole.Tool, ToolCallId = "c1", Content = "a" },
                },
            };

            JObject payload = ArcAiClient.BuildPayload(request);

            Assert.Equal("second", (string)payload["messages"]["text"]);
            Assert.Equal("be brief", (string)payload["systemPrompt"]["text"]);
            Assert.Equal(0.5f, (float)payload["tool_choice"]);
            Assert.Equal("[{\"role\":\"user\",\"content\":\"first\"},{\"role\":\"assistant\",\"content\":\"answer\"}]", payload["toolMessages"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(1, (int)payload["followupLength"]);
            Assert.Equal("{\"toolCalls\":[{\"id\":\"c1\",\"name\":\"echo\",\"arguments\":\"{\\\"text\\\":\\\"a\\\"}\"}],\"toolMessages\":[{\"tool_call_id\":\"c1\",\"name\":\"echo\",\"content\":\"a\"}]}", payload["followupMessages"][0].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("[{\"name\":\"echo\",\"description\":\"\",\"parameters\":{\"type\":\"object\",\"properties\":{}}}]", payload["tools"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void TheWorksheetFunctionsRequestSendsThePromptToTheArcUrlOfTheSettings()
        {
            AddIn.Settings = Settings.Load(Path.GetDirectoryName(typeof(AddIn).Assembly.Location));
            var instance = new Instance("Any", "http://127.0.0.1:9/api/v1", "u", "p");
            Assert.Equal("You said: Sum up A1:B3", instance.ArcAssistantRequest("", "Sum up A1:B3", 0, 1f));
        }

        private class Confirm : IConfirmationCallback
        {
            public Task<bool> ConfirmAsync(ToolCall call, ToolDefinition def) => Task.FromResult(true);
        }

        [Fact]
        public void AChatTurnThroughTheToolsOfTheStartListsTheSheetsAndWritesACell()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            var chat = new ChatOrchestrator(LlmClientFactory.Create(arc.Url), AI.Assistant.Tools, new Confirm()) { PermissionMode = Prefs.ModeAsk };
            var history = new ChatHistory();
            // The Excel tools run as queued macros: the turn goes on while the host runs them.
            foreach (string text in new[] { "call list_sheets", "call write_cell_data address=Sheet1!B2 value=42" })
            {
                Task turn = chat.SendAsync(text, history, d => { });
                while (!turn.Wait(10)) ExcelAsyncUtil.RunQueuedMacros();
            }
            Assert.Contains(history.Messages, m => m.Role == ChatRole.Assistant && m.Content != null && m.Content.StartsWith("list_sheets returned") && m.Content.Contains("Sheet1"));
            Assert.Equal(42d, ((Microsoft.Office.Interop.Excel.Worksheet)host.Excel.ActiveSheet).Range["B2"].Value2);
            host.Run("quit");
        }
    }
}
