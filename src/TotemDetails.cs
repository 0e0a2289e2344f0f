using System.Text.RegularExpressions;

namespace MelveLin
{
    /// <summary>Read a totem's help description as plain text.</summary>
    internal static class TotemDetails
    {
        private static readonly Regex LineBreak = new Regex("<br\\s*/?>", RegexOptions.IgnoreCase);
        private static readonly Regex Markup = new Regex("</?[a-z][^<>]*>|<#[0-9a-f]{6,8}>", RegexOptions.IgnoreCase);
        private static readonly Regex Spaces = new Regex("[^\\S\\n]+");
        private static readonly Regex LineEdges = new Regex("^ +| +$", RegexOptions.Multiline);

        /// <summary>
        /// Returns null when there is no placed item, the description is blank, or nothing remains
        /// after cleanup.
        /// </summary>
        internal static string Read(Wish.Scarecrow totem)
        {
            return Describe(ObjectNames.PlacedItem(totem));
        }

        /// <summary>
        /// An item's help description as plain text; null for no item or nothing left after
        /// cleanup. DestructibleDetails and ChestDetails share it.
        /// </summary>
        internal static string Describe(Wish.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            string description = item.HelpDescription();
            if (string.IsNullOrWhiteSpace(description))
            {
                return null;
            }
            // Only \n remains, so Spaces keeps line breaks and LineEdges sees every line.
            description = description.Replace("\r\n", "\n").Replace('\r', '\n');
            if (description.IndexOf('<') >= 0)
            {
                // Breaks become newlines before tags are stripped, or they would vanish with the
                // markup; hex colour tags are removed too.
                description = Markup.Replace(LineBreak.Replace(description, "\n"), "");
            }
            description = LineEdges.Replace(Spaces.Replace(description, " "), "").Trim();
            return description.Length == 0 ? null : description;
        }
    }
}
