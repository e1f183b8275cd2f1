/*
 * Produces the agent's markdown guide and cuts it into chunks. Build writes fixed usage text and
 * then one bullet per command id. Chunk splits the text on '\n' and packs the lines into chunks of
 * at most maxChars, cutting any longer line into pieces. Joining the chunks gives the text back
 * with one "\n" added at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AddinInterfaces.AgentChannels.SkillContent
{
    /// <summary>
    /// The guide agent.get_skill hands an agent: how to call the connector and which commands
    /// it offers, as markdown, cut into chunks a response can carry.
    /// </summary>
    public static class BuildSkillMarkdown
    {
        public static string Build(CapabilityDescriptor descriptor)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Excel connector");
            sb.AppendLine();
            // With a null descriptor, both versions print empty and the command list has no
            // bullets.
            sb.AppendLine($"Schema {descriptor?.SchemaVersion}, add-in {descriptor?.AddinVersion}.");
            sb.AppendLine();
            sb.AppendLine("A request is `{ requestId, commandId, params, timeoutMs }`; `params` is an object of named values.");
            sb.AppendLine("A failed command answers with an `errorCode` and an `errorMessage`; a missing or bad parameter names it.");
            sb.AppendLine("`agent.batch` runs up to ten commands in order (`commands`: an array of `{commandId, params}`).");
            sb.AppendLine();
            sb.AppendLine("## Commands");
            // The bullets follow the descriptor's order, which is ordinal when it comes from
            // CapabilityDescriptor.Build.
            foreach (var c in descriptor?.Commands ?? new List<string>())
                sb.AppendLine($"- `{c}`");
            return sb.ToString();
        }

        /// <summary>Cuts the text at line ends into pieces of at most maxChars; always at least one.</summary>
        public static List<string> Chunk(string content, int maxChars)
        {
            var chunks = new List<string>();
            var current = new StringBuilder();
            foreach (var line in (content ?? "").Split('\n'))
            {
                // Each line gets its '\n' back, so "a\nb" gives the pieces "a\n" and "b\n".
                var piece = line + "\n";
                // For example, with maxChars 10 a 23-character line is a 24-character piece: the
                // text held so far is flushed, two 10-character chunks are added, and the 4
                // characters left go on into current.
                while (piece.Length > maxChars)
                {
                    if (current.Length > 0) { chunks.Add(current.ToString()); current.Clear(); }
                    chunks.Add(piece.Substring(0, maxChars));
                    piece = piece.Substring(maxChars);
                }
                // After the loop the piece always fits within maxChars, so this flush never adds
                // an empty chunk.
                if (current.Length + piece.Length > maxChars)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                }
                current.Append(piece);
            }
            // This keeps the result at least one chunk long.
            if (current.Length > 0 || chunks.Count == 0)
                chunks.Add(current.ToString());
            return chunks;
        }
    }
}
