/*
 * Builds a catalog of form tools from two registration passes, lists their definitions, and
 * dispatches each call by name to its handler. Calls run one at a time through a shared gate, and
 * handler exceptions become failed results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    // Tool catalog for MDX + TM1 forms: IToolExecutor over a private name->handler map.
    // All tool calls are serialized because cube reads must see the previous write.
    public class MdxFormToolExecutor : IToolExecutor
    {
        /// <summary>
        /// Static, so all executor instances share one gate, and only one call runs at a time
        /// across them.
        /// </summary>
        static readonly SemaphoreSlim cubeWriteGate = new SemaphoreSlim(1, 1);

        readonly Dictionary<string, Func<ToolCall, Task<ToolResult>>> handlers =
            new Dictionary<string, Func<ToolCall, Task<ToolResult>>>();
        readonly List<ToolDefinition> definitions = new List<ToolDefinition>();

        public MdxFormToolExecutor()
        {
            // Form tools register before style tools, so a style tool with the same name replaces
            // the earlier handler.
            ToolFamily.Register(this, MdxFormTools.Register);
            ToolFamily.Register(this, MdxFormStyle.Register);
        }

        // Registration collects definitions here. Last registration wins on name collision.
        internal void RegisterTool(ToolDefinition definition, Func<ToolCall, Task<ToolResult>> handler)
        {
            definitions.RemoveAll(d => d.Name == definition.Name);
            definitions.Add(definition);
            handlers[definition.Name] = handler;
        }

        public IEnumerable<ToolDefinition> GetTools()
        {
            return definitions;
        }

        public async Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            // Unknown names fail before the gate is taken, so they never wait behind running
            // calls.
            if (!handlers.TryGetValue(call.Name, out Func<ToolCall, Task<ToolResult>> handler))
                return ToolResult.Fail(Localization.Messages.UnknownMdxFormTool() + call.Name);

            await cubeWriteGate.WaitAsync();
            try
            {
                return await handler(call);
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(MdxTm1.Message(ex));
            }
            finally
            {
                // Released in finally so that a throwing handler cannot leave the gate held and
                // block every later call.
                cubeWriteGate.Release();
            }
        }
    }
}
