/*
 * Reads the part's equations into numbers by quoted variable name and pairs them into linkage
 * points in the order of a default Bike's point names. Each point is drawn into a new sketch on
 * the selected plane or face, dimensioned from the sketch origin, and each dimension is driven by
 * an equation naming its syn_ variable. Failures come back as text, not exceptions: each phase
 * sets step, which Fail writes to the log, and the catch closes any sketch still open. The two
 * public static helpers compare and split equation texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using Xarial.XCad;

namespace WelteRa
{
    // Draws the synced linkage points into a sketch, and reads the equation texts the sync writes
    internal class SketchService
    {
        //the variables are in millimetres, the sketch takes metres
        private const double MetresPerMillimetre = 0.001;
        /// <summary>
        /// Captures the quoted name left of '='. For example, "syn_p0_x" = 12.5 gives syn_p0_x, and
        /// an equation whose left side is not quoted does not match.
        /// </summary>
        private static readonly Regex EquationName = new Regex("^\\s*\"([^\"]+)\"\\s*=", RegexOptions.CultureInvariant);

        //two equations are the same when they differ only in white space
        public static bool SameEquation(string a, string b)
        {
            // For example, "a" = 5 and "a"=5 count as the same. Null on either side gives false.
            return a != null && b != null && Regex.Replace(a, "\\s+", "") == Regex.Replace(b, "\\s+", "");
        }

        //what stands after the first '=', e.g. 5 for "syn_a" = 5; empty when there is none
        public static string EquationRightSide(string equation)
        {
            // A null equation gives -1 here and so an empty result. Any later '=' stays in the
            // returned text.
            int equals = equation?.IndexOf('=') ?? -1;
            return equals < 0 ? "" : equation.Substring(equals + 1).Trim();
        }

        //a new sketch on the target with every synced point, each tied to its syn_ variables. null when it worked,
        //otherwise the text to show: the summary, a blank line, then the details
        public string DrawPoints(ModelDoc2 model, IXSelObject target)
        {
            // Names the current phase, so the catch can say where drawing stopped.
            string step = "reading the synced points";
            try
            {
                EquationMgr equations = model.GetEquationMgr();
                List<ChosenPoint> points = ReadSyncedPoints(equations);
                if (points.Count == 0)
                {
                    return Fail(step, "The part has no synced linkage points.",
                        "Run Sync All first, so the part holds the syn_pN_x and syn_pN_y variables.");
                }
                SyncLog.Write($"Drawing {points.Count} synced points");

                step = "opening a sketch on the selected plane";
                // Only the target stays selected, so InsertSketch opens the sketch on it. The same
                // call later closes the sketch, and a null ActiveSketch shows that opening failed.
                model.ClearSelection2(true);
                target.Select(false);
                model.SketchManager.InsertSketch(true);
                if (model.SketchManager.ActiveSketch == null)
                {
                    return Fail(step, "No sketch could be opened on the selected plane or face.",
                        "Select a plane or a flat face and run Draw Linkage Points again.");
                }
                string sketchName = ((Feature)model.SketchManager.ActiveSketch).Name;
                SyncLog.Write("Opened " + sketchName);

                foreach (ChosenPoint point in points)
                {
                    step = $"drawing point p{point.Index}";
                    // AddToDB places the point at the exact coordinates without snapping. It is
                    // switched off again before the dimensions are added.
                    model.SketchManager.AddToDB = true;
                    // For example, x = 120 mm becomes 0.12 m.
                    SketchPoint sketchPoint = model.SketchManager.CreatePoint(point.X * MetresPerMillimetre, point.Y * MetresPerMillimetre, 0);
                    model.SketchManager.AddToDB = false;
                    if (sketchPoint == null)
                    {
                        throw new InvalidOperationException("SOLIDWORKS did not create the point.");
                    }
                    // Invariant culture keeps a dot as the decimal separator in the log whatever
                    // the system culture is.
                    SyncLog.Write(string.Format(CultureInfo.InvariantCulture, "p{0}({1}, {2}) is sketch point {3}",
                        point.Index, point.X, point.Y, string.Join("-", ComArray.ToLongs(sketchPoint.GetID()))));

                    step = $"tying point p{point.Index} to its variables";
                    TieToVariable(model, equations, sketchPoint, true, $"syn_p{point.Index}_x");
                    TieToVariable(model, equations, sketchPoint, false, $"syn_p{point.Index}_y");
                }

                step = "closing " + sketchName;
                model.ClearSelection2(true);
                model.SketchManager.InsertSketch(true);
                SyncLog.Write($"Drew {points.Count} points into {sketchName}");
                return null;
            }
            catch (Exception ex)
            {
                // An exception may leave the sketch open, so it is closed to take the part out of
                // sketch editing before the error text is returned.
                if (model.SketchManager.ActiveSketch != null)
                {
                    model.SketchManager.InsertSketch(true);
                }
                return Fail(step, "The linkage points could not be drawn.", ex.Message);
            }
        }

        /// <summary>
        /// Gives, for example, "The linkage points could not be drawn.", then a blank line, then
        /// the exception message.
        /// </summary>
        private static string Fail(string step, string summary, string details)
        {
            SyncLog.Write("Draw failed while " + step + ": " + summary);
            return summary + "\n\n" + details;
        }

        //every point whose x and y variables both hold a number, in the order of the bike's point names
        private static List<ChosenPoint> ReadSyncedPoints(EquationMgr equations)
        {
            // The first numeric equation for a name wins and later duplicates are skipped. A right
            // side that is not a plain number, such as a reference to another variable, is left
            // out.
            Dictionary<string, double> values = new Dictionary<string, double>();
            for (int i = 0; i < equations.GetCount(); i++)
            {
                string equation = equations.get_Equation(i);
                Match name = EquationName.Match(equation ?? "");
                if (name.Success && !values.ContainsKey(name.Groups[1].Value)
                    && double.TryParse(EquationRightSide(equation), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    values[name.Groups[1].Value] = value;
                }
            }

            // The names are read as x,y pairs: pair i uses entries 2i and 2i+1, and an odd last
            // entry is ignored. A pair missing either value is skipped without reusing its index,
            // so indices can have gaps.
            string[] pointNames = new Bike().pointNames;
            List<ChosenPoint> points = new List<ChosenPoint>();
            for (int i = 0; i < pointNames.Length / 2; i++)
            {
                if (values.TryGetValue(pointNames[i * 2], out double x) && values.TryGetValue(pointNames[i * 2 + 1], out double y))
                {
                    points.Add(new ChosenPoint { Index = i, X = x, Y = y });
                }
            }
            return points;
        }

        //dimensions the point from the sketch origin and drives the dimension with an equation naming the variable
        private static void TieToVariable(ModelDoc2 model, EquationMgr equations, SketchPoint point, bool horizontal, string variable)
        {
            model.ClearSelection2(true);
            // The point is selected first and the origin appended, so the dimension measures
            // between them. If either selection fails, the exception ends the whole draw.
            if (!point.Select4(false, null) || !model.Extension.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, true, 0, null, 0))
            {
                throw new InvalidOperationException("The point and the sketch origin could not be selected.");
            }
            // A horizontal dimension measures x and a vertical one measures y. Both are placed at
            // the point's own position.
            DisplayDimension display = (DisplayDimension)(horizontal
                ? model.AddHorizontalDimension2(point.X, point.Y, 0)
                : model.AddVerticalDimension2(point.X, point.Y, 0));
            Dimension dimension = display?.GetDimension2(0);
            if (dimension == null)
            {
                throw new InvalidOperationException("SOLIDWORKS did not add the dimension for " + variable + ".");
            }
            // Index -1 adds the equation, for example "D1@Sketch3" = "syn_p0_x", and a negative
            // return means it was not added.
            if (equations.Add2(-1, "\"" + dimension.FullName + "\" = \"" + variable + "\"", true) < 0)
            {
                throw new InvalidOperationException("SOLIDWORKS did not tie " + dimension.FullName + " to " + variable + ".");
            }
        }
    }
}
