/*
 * Serves a generated markdown skill document to the agent one chunk at a time. The document is
 * built and split on the first call, then cached in static fields for all later calls. Do clamps
 * the caller's optional cursor, returns that chunk with paging metadata and version details, and
 * sets nextCursor to null on the last chunk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.SkillContent;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.get_skill" })]
    public class GetSkillCommand : MenuHandlerBase
    {
        // Render once.
        private static readonly object Gate = new object();
        private static string _content;
        private static IReadOnlyList<string> _chunks;

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override Task Do(ICallContext context)
        {
            EnsureBuilt();

            // A missing, non-numeric or negative cursor falls back to 0.
            int cursor = int.TryParse(AgentParams.Optional(context, "cursor", null), out var c) && c >= 0 ? c : 0;
            // An oversized cursor is clamped to the last chunk instead of failing: with 3 chunks,
            // cursor 7 returns chunk 2, and nextCursor is null because 3 is not less than 3.
            if (cursor >= _chunks.Count)
                cursor = _chunks.Count - 1;

            context.Agent.Result = new
            {
                chunk = _chunks[cursor],
                cursor = cursor,
                nextCursor = cursor + 1 < _chunks.Count ? (int?)(cursor + 1) : null,
                totalChunks = _chunks.Count,
                charCount = _content.Length,
                skillVersion = "1.24.0",
                addinVersion = CapabilityDescriptor.Default.AddinVersion,
                schemaVersion = CapabilityDescriptor.Default.SchemaVersion
            };

            return Task.CompletedTask;
        }

        private static void EnsureBuilt()
        {
            // Lock-free fast path. The second check inside the lock stops two concurrent first
            // calls from both building, and _chunks is assigned after _content, so a non-null
            // _chunks means both are set.
            if (_chunks != null) return;
            lock (Gate)
            {
                if (_chunks != null) return;
                _content = BuildSkillMarkdown.Build(CapabilityDescriptor.Default);
                _chunks = BuildSkillMarkdown.Chunk(_content, 14000);
            }
        }
    }
}
