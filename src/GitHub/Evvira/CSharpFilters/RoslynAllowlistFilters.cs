/*
 * Decides whether a predicted completion is kept or discarded by checking compiler diagnostic ids
 * against three allowlists: one for the whole document, one for the prediction's own text, and one
 * for the line the prediction sits on. The caller passes per-id counts for the document and for
 * the line, plus the diagnostics inside the prediction span. The checks run in that order, and the
 * first id that is not allowed ends the call with a result carrying a discard reason. If every id
 * passes, the result has a null reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GitHub.Evvira.CSharpFilters
{
    /// <summary>
    /// Holds the allowlists, which are fixed after construction, and applies them in one pass per
    /// completion.
    /// </summary>
    internal class RoslynAllowlistFilters
    {
        /// <summary>
        /// Set in the constructor rather than inline because it is derived from the two lists
        /// below.
        /// </summary>
        internal readonly HashSet<string> AllowWithinPredictionDiagnosticSet;
        /// <summary>
        /// Ids tolerated anywhere in the document once the prediction is inserted; any other id
        /// with a positive count discards the prediction.
        /// </summary>
        internal readonly HashSet<string> AllowInDocumentDiagnosticSet = new HashSet<string>{"CS1026","CS0103","CS1519","CS0106","CS1061","CS8321","CS1002","CS8618","CS0168","CS0219","CS1513","CS0266","CS8070","CS0161","CS0029","CS8604","CS8024","CS8600","CS8370","CS0535","CS0308","CS4014","CS1023","CS1014","CS8619","CS8504","CS0022","CS0165","CS8180","CS1662","CS0518","CS1056","CS0122","CS0127","CS1733","CS1579","CS1587","CS1950","CS7022","CS0670","CS8509","CS0163","CS1586","CS0160","CS4016","CS8505","CS7014","CS8629","CS0742","CS8387","CS8641","CS0746","CS0846","CS4008","CS0030","CS8422","CS1620","CS0549","CS0310","CS0826","CS8515","CS0104","CS0314","CS0847","CS0428","CS1997","CS0150","CS1673","CS0304","CS1041","CS1922","CS0154","CS0205","CS0144","CS0236","CS1612","CS8524","CS1938","CS0200","CS1597","CS0173","CS0854","CS0053","CS0273","CS8016","CS8917","CS0073","CS8030","CS4010","SYSLIB0011","CS0184","CS1012","CS0839","CS8622","CS0177","CS8957","CS1937","CS0159","CS0656","CS0737","CS1936","SYSLIB0006","CS8059","CS0210","CS1522","CS0311","CS1016","CS1011","CS1511","CS0743","CS7003","CS8320","CS8703","CS8185","CS0601","CS0744","CS1935","CS0443","CS0832","CS0833","CS0540","CS0123","CS1941","CS0425","CS8421","CS8072","CS1963","CS8634","CS1739","CS8620","CS8506","CS8026","CS1106","CS0436","CS8907","CS8863","CS1920","CS0665","CS8933","SYSLIB0021","CS0233","CS0622","CS0666","CS8714","CS0834","CS8846","CS1626","CS0277","CS8132","CS1961","CS8183","CS0516","CS1989","CS1551","CS0157","CS8131","CS8302","CS0170","CS8767","CS0828","CS0211","CS1621","CS0109","CS8665","CS8150","CS1661","CS1930","CS1678","CS0132","CS8310","CS0034","CS1628","CS1574","CS1918","CS8752","CS8605","CS8644","CS8858","CS8089","CS8411","CS0253","CS0113","CS8188","CS1017","CS8646"};
        /// <summary>
        /// Ids tolerated on the prediction line. This is a separate list from the document one, so
        /// an id may be allowed in one scope and not the other.
        /// </summary>
        internal readonly HashSet<string> AllowInLineDiagnosticSet = new HashSet<string>{"CS1002","CS1026","CS8618","CS0168","CS0535","CS8070","CS0219","CS1526","CS8604","CS8600","CS1733","CS4014","CS0548","CS0518","CS8504","CS1998","CS0162","CS8619","CS8601","CS0311","CS8602","CS0022","CS0742","CS0534","CS0111","CS8180","CS8603","CS0136","CS7022","CS0053","CS0230","CS0114","CS8641","CS1515","CS1579","CS0177","CS8185","CS4016","CS8629","CS0747","CS0847","CS1056","CS1522","CS0144","CS0718","CS8057","CS1055","CS1620","CS8801","CS0623","CS8632","CS0104","CS1938","CS0846","CS0205","CS0736","CS0161","CS0443","CS0163","CS0622","CS1591","CS0515","CS0171","CS8803","CS0721","CS0109","CS0650","CS0150","CS0314","CS0236","CS1997","CS0121","CS0065","CS1937","CS1012","CS0825","CS8112","CS0854","CS0165","SYSLIB0011","CS1573","CS8703","CS0173","CS8957","CS0737","CS8612","CS1922","CS8917","CS0738","CS7003","SYSLIB0006","CS0425","CS0656","CS0432","CS0601","CS0080","CS0436","CS0123","CS1597","CS0157","CS8907","CS0050","CS0160","CS8634","CS8050","CS1941","CS8505","CS8149","CS0549","CS0745","CS8863","CS0507","CS8179","CS0159","CS0689","CS8622","CS8644","CS1963","CS0216","CS8714","CS0170","CS0152","CS1106","CS0066","CS8305","CS8605","CS8509","CS8620","CS1752","CS0073","CS1024","CS1072","CS0060","CS8414","CS1977","CS0642","CS0659","CS8053","CS0506","CS1914","CS1511","CS1690","CS0051","CS1989","CS0233","CS3001","CS7025","CS0175","CS1996","CS8858","CS8665","CS8417","CS8132","CS1918","CS0213","CS1930","CS8089","CS1018","CS1058","CS8129","CS0454","CS0552","CS0211","SYSLIB0023","SYSLIB0014","CS0460","CS8716","CS0139","CS0059","CS8752","CS8122","CS0132","CS8079","CS1621","CS1626","CS0057","CS8310","CS8411","CS1736","CS0151","CS8765","CS8767","SYSLIB0007","CS8127","CS1913","CS1576","CS8072","SYSLIB0022","CS8652","SYSLIB0021","CS1975","CS0641","CS0703","CS1934","CS8332","CS0231","CS0451","CS0556","CS1109","CS8628","CS1961","CS0174","ASP5001","CS0628","CS8756","CS0061","CS0570","CS8410","CS0544","CS8781","CS1995","CS1992","CS1712","CS8188","CS8769","CS8197","CS0567","CS0164","CS8422","CS3008","CS1958","CS0414","CS0107","CS1019","CS0617","CS0312","CS0720","CS0551","CS0435","CS0075","CS0250","CS0649","CS0253","CS0082","CS8670","CS0553","CS1103","CS8025","CS0673","CS8926","CS8866","CS8712","CS0695","CS8887","SYSLIB0020","CS0463","CS8421","CS1062","CS0271","CS8848","CS4036","CS0717","CS0446","CS8198","CS0441","CS0248","CS8137","CS8766","CS0731","CS1100","CS8631","CS0071","CS4029","CS1979","CS4022","CS8777","CS0809","CS1770","CS0434","CS0631","CS8161","CS8511","CS0279","CS8347","CS8074","CS4020","CS4021","CS1730","CS0550","CS8387","CS0056","CS0663","CS1107","CS0265","CS0575","CS0276","CS1105","CS8506","CS8519","CS3002","CS8882","CS1623","CS8873","CS1980","CS8624","CS0620","CS0457","CS1921","CS0574","CS0416","CS0458","CS8666","CS8627","CS8123","CS8136","CS8353","CS8640","CS8023","CS8669","CS0666","SYSLIB0018","CS8338","CS1962","CS0822","CS0274","CS1940","CS0218","CS1673","CS1517","CS1737","CS0655","CS0706","CS1545","CS8516","CS4004","CS0636","CS8207","CS1021","SYSLIB0013","CS0576","CS8918","CS8647","CS8761","CS1020","CS0694","CS0711","CS8707","CS0768","CS8352","CS1971","CS1670","CS8133","CS8170","CS0172","CS0262","CS0853"};

        /// <summary>
        /// Field initializers run before this body, so both source sets are already filled when the
        /// union is taken.
        /// </summary>
        public RoslynAllowlistFilters()
        {
            // The union makes the prediction-text check the loosest of the three. An id listed in
            // both sets, such as CS1002, appears once.
            AllowWithinPredictionDiagnosticSet = AllowInDocumentDiagnosticSet.Union(AllowInLineDiagnosticSet).ToHashSet();
        }

        /// <summary>
        /// The order of the three loops decides which reason is reported when several checks would
        /// fail. Empty inputs pass every check and give a null reason.
        /// </summary>
        public CompletionAnalysisResult ApplyFilters(
            Completion completion,
            Dictionary<string, int> documentWithPredictionDiagnosticCounts,
            List<Microsoft.CodeAnalysis.Diagnostic> withinPredictionSpanDiagnostics,
            Dictionary<string, int> onPredictionLineDiagnosticCounts)
        {
            // Filter if any diagnostics occured in the document that is not in AllowInDocumentDiagnosticSet
            foreach (var kvp in documentWithPredictionDiagnosticCounts)
            {
                var id = kvp.Key;
                var count = kvp.Value;
                // Entries with a count of zero or less are skipped, so a stale zero entry never
                // discards anything. For example, {"CS0103": 3} passes because CS0103 is in the
                // document set. {"CS0246": 1} fails, because that id is not listed.
                if (count > 0 && !AllowInDocumentDiagnosticSet.Contains(id))
                {
                    // Only the first failing id is named. When several ids fail, the dictionary's
                    // enumeration order decides which one appears in the reason.
                    var discardReason = string.Format("Filtering the prediction due to {0} in document seen {1} time(s) and not in allowlist.", id, count);
                    return new CompletionAnalysisResult(completion, discardReason);
                }
            }

            // Filter if any diagnostics occured in the within prediction text and not in the AllowWithinPredictionDiagnosticSet
            foreach (var diagnostic in withinPredictionSpanDiagnostics)
            {
                // Each diagnostic is checked on its own, with no count threshold. Because of the
                // union, CS1998 passes here even though it is listed only for lines.
                if (!AllowWithinPredictionDiagnosticSet.Contains(diagnostic.Id))
                {
                    // The reason names only the id. Unlike the other two checks, there is no count
                    // to report.
                    var discardReason = "Filtering the prediction due to " + diagnostic.Id
                                        + " on prediction text and not in allowlist.";
                    return new CompletionAnalysisResult(completion, discardReason);
                }
            }

            // Filter if any diagnostics occured in the line where the prediction is made and not in the AllowInLineDiagnosticSet.
            // The diagonostics that occured in the prediction text is also considered here.
            foreach (var kvp in onPredictionLineDiagnosticCounts)
            {
                var id = kvp.Key;
                var count = kvp.Value;
                // This check uses the narrower line set. A CS0103 on the prediction line passes
                // the prediction-text check through the union but is discarded here, because
                // CS0103 is not in the line list.
                if (count > 0 && !AllowInLineDiagnosticSet.Contains(id))
                {
                    var discardReason = string.Format("Filtering the prediction due to {0} on prediction line seen {1} time(s) and not in allowlist.", id, count);
                    // Returning here leaves no reason to report for any later ids on the line.
                    return new CompletionAnalysisResult(completion, discardReason);
                }
            }

            // all filters passed.
            return new CompletionAnalysisResult(completion, null);
        }
    }
}
