/*
 * Reconciles tag colours between the server, read and written through the IMAP client, and
 * Outlook's categories, read and written through the GUI provider, against the colours the
 * database recorded for each name at the last run. Start builds three name-keyed maps, walks every
 * name found on the server or in Outlook, chooses which side's colour is kept, and records the
 * outcome in the database. It then sends all Outlook changes in one UpdateCategories call and all
 * server changes in one SetTagColors call. ToOutlook and ToServer convert between the two colour
 * forms using the shared palette.
 */
using System.Collections.Generic;
using System.Globalization;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Core.Colors
{
    /// <summary>
    /// Keeps the tag colours on the server and Outlook's categories in step, both ways. The
    /// database keeps the colours each side had at the last run: a side whose colour changed since
    /// then wins; where both changed, the server wins or the client wins as set. Server colours are
    /// "#RRGGBB"; an Outlook colour is stored as its enum number.
    /// </summary>
    public class ColorSync
    {
        /// <summary>
        /// Outlook's category colours, in OlCategoryColor order from Red (1) to DarkMaroon (25).
        /// </summary>
        private static readonly int[] s_palette =
        {
            0xE7A1A2, 0xF9BA89, 0xF7DD8F, 0xFCFA90, 0x78D168, 0x9FDCC9, 0xC6D2B0, 0x9DB7E8, 0xB5A1E2,
            0xDAAEC2, 0xDAD9DC, 0x6B7994, 0xBFBFBF, 0x6F6F6F, 0x4F4F4F, 0xC11A25, 0xE2620D, 0xC79930,
            0xB9B300, 0x368F2B, 0x329B7A, 0x778B45, 0x2858A5, 0x5C3FA3, 0x93446B
        };

        /// <summary>
        /// These three are fixed by the constructor; Start needs a connected client and an open
        /// database.
        /// </summary>
        private ImapClient m_imap;
        private Database m_database;
        private bool m_serverWins;

        public ColorSync(ImapClient imap, Database database, bool serverWins)
        {
            m_imap = imap;
            m_database = database;
            m_serverWins = serverWins;
        }

        /// <summary>
        /// Returns false when any of the three sources cannot be read, or when either push fails.
        /// </summary>
        public bool Start()
        {
            ILoader loader = ServiceProvider.Instance.GuiProvider;
            List<TagColor> serverTags = new List<TagColor>();
            if (loader == null || m_imap.GetTagColors(ref serverTags) != CallResult.Ok || serverTags == null)
            {
                return false;
            }
            Dictionary<string, OlCategoryColor> outlook = loader.GetCategories();
            Dictionary<string, Category> known = m_database.GetCategories();
            if (outlook == null || known == null)
            {
                return false;
            }

            Dictionary<string, string> server = new Dictionary<string, string>();
            foreach (TagColor tag in serverTags)
            {
                if (!string.IsNullOrEmpty(tag.Name))
                {
                    // Tags with no name are skipped, and a repeated name keeps its last colour; a
                    // null colour becomes empty, which ToOutlook turns into None.
                    server[tag.Name] = tag.Color ?? string.Empty;
                }
            }
            // Names known only to the database are not visited, so their records stay as they are.
            HashSet<string> names = new HashSet<string>(server.Keys);
            names.UnionWith(outlook.Keys);

            List<TagColor> toServer = new List<TagColor>();
            bool outlookChanged = false;
            foreach (string name in names)
            {
                string serverColor;
                OlCategoryColor outlookColor;
                bool onServer = server.TryGetValue(name, out serverColor);
                bool inOutlook = outlook.TryGetValue(name, out outlookColor);
                Category last;
                known.TryGetValue(name, out last);
                // A side counts as changed when its colour differs from the recorded one; a name
                // with no record counts as changed on every side it appears.
                bool serverChanged = onServer && (last == null || last.ServerColor != serverColor);
                bool outlookChangedHere = inOutlook && (last == null || last.OutlookColor != ((int)outlookColor).ToString());

                // The server colour is kept when Outlook lacks the name, or when the server
                // changed and either Outlook did not or the server wins. Both sides changed with
                // the client winning falls through to the next branch.
                if (onServer && (!inOutlook || (serverChanged && (!outlookChangedHere || m_serverWins))))
                {
                    OlCategoryColor color = ToOutlook(serverColor);
                    // Writing only a real difference keeps outlookChanged false, so
                    // UpdateCategories is skipped when nothing moved.
                    if (!inOutlook || color != outlookColor)
                    {
                        outlook[name] = outlookColor = color;
                        outlookChanged = true;
                    }
                }
                else if (inOutlook && (!onServer || (outlookChangedHere && ToOutlook(serverColor) != outlookColor)))
                {
                    // Outlook's colour is sent unless it already maps to the same palette entry,
                    // and serverColor now holds the sent value so the record matches it.
                    serverColor = ToServer(outlookColor);
                    toServer.Add(new TagColor(string.Empty, name, serverColor));
                }

                // Both colours are recorded as they stand after the decision, so the next run
                // compares against them.
                Category category = new Category { Name = name, ServerColor = serverColor, OutlookColor = ((int)outlookColor).ToString() };
                if (last == null)
                {
                    m_database.AddCategory(category);
                }
                else
                {
                    m_database.UpdateCategory(category);
                }
            }

            bool result = true;
            if (outlookChanged)
            {
                result = loader.UpdateCategories(outlook);
            }
            if (toServer.Count > 0 && m_imap.SetTagColors(toServer) != CallResult.Ok)
            {
                Logger.Instance.WriteLog("Color sync: unable to send tag colors to the server");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The palette colour nearest to a "#RRGGBB" server colour; None when there is no colour.
        /// </summary>
        public static OlCategoryColor ToOutlook(string serverColor)
        {
            // The '#' is trimmed and the rest read as hex, so "#00FF00" gives 0x00FF00; unparsable
            // text gives None.
            int rgb;
            if (string.IsNullOrEmpty(serverColor) || !int.TryParse(serverColor.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                return OlCategoryColor.olCategoryColorNone;
            }
            // Squared RGB distance picks the nearest entry; with strict '<', a tie keeps the
            // earlier one.
            int best = 0;
            long bestDistance = long.MaxValue;
            for (int i = 0; i < s_palette.Length; i++)
            {
                long r = ((rgb >> 16) & 0xFF) - ((s_palette[i] >> 16) & 0xFF);
                long g = ((rgb >> 8) & 0xFF) - ((s_palette[i] >> 8) & 0xFF);
                long b = (rgb & 0xFF) - (s_palette[i] & 0xFF);
                long distance = r * r + g * g + b * b;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            // Palette index 0 is enum value 1, so the index is shifted by one.
            return (OlCategoryColor)(best + 1);
        }

        public static string ToServer(OlCategoryColor outlookColor)
        {
            // None (0) or any value past the palette gives an empty string; "X6" pads to six
            // upper-case hex digits.
            int index = (int)outlookColor - 1;
            return index >= 0 && index < s_palette.Length ? "#" + s_palette[index].ToString("X6") : string.Empty;
        }
    }
}
