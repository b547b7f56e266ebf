using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad;
using Xarial.XCad.SolidWorks;

namespace WelteRa
{
    internal class EquationService
    {
        //each size configuration holds one text property with the values of its size, behind a key made from the names
        private const string SizeValuesProperty = "syn_synced_values";
        private const int MaxListedChanges = 15;

        private readonly ISwApplication app;
        private readonly Dialog dialog;
        private ModelDoc2 swModel;
        private EquationMgr swEqnMgr;
        private ConfigurationManager swConfigMgr;
        //the size record was already removed during this sync
        private bool sizeRecordForgotten;

        private int writeCount;
        private int skipCount;
        private readonly List<string> failedWrites = new List<string>();
        private bool rebuildFailed;
        public bool WroteEverything => failedWrites.Count == 0;

        //the equations by index when the sync started
        private string[] equationsBeforeSync = new string[0];

        //equations this sync added, keyed by index, with the text they were created with
        private readonly Dictionary<int, string> createdEquations = new Dictionary<int, string>();

        //the size values the part held for each variable at the last sync, read from the size record
        private readonly Dictionary<string, string[]> previousSizeValues = new Dictionary<string, string[]>();

        //the variables that changed, to say so in the message that follows the sync
        private readonly List<string> changes = new List<string>();

        public EquationService(ISwApplication app, Dialog dialog)
        {
            this.app = app;
            this.dialog = dialog;
        }

        private bool SetInterfaces(ModelDoc2 model)
        {
            try
            {
                this.swModel = model ?? throw new InvalidOperationException(
                    "No document is open to sync to.");
                this.swEqnMgr = this.swModel.GetEquationMgr();
                this.swConfigMgr = this.swModel.ConfigurationManager;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //runs the write, then rebuilds the part. an all-configurations rebuild lets each size configuration carry its own sizes
        private void WriteThenRebuild(bool rebuildAllConfigurations, Action write, string intro = null)
        {
            Stopwatch writeTimer = Stopwatch.StartNew();
            Stopwatch rebuildTimer = new Stopwatch();
            // Every counter and record is reset here, because one service instance runs several
            // syncs and one sync's counts must never leak into the next.
            writeCount = 0;
            skipCount = 0;
            failedWrites.Clear();
            rebuildFailed = false;
            previousSizeValues.Clear();
            changes.Clear();
            createdEquations.Clear();
            sizeRecordForgotten = false;
            bool wrote = false;
            try
            {
                write();
                wrote = true;
            }
            finally
            {
                writeTimer.Stop();
                try
                {
                    rebuildTimer.Start();
                    // The rebuild runs in the finally block, so values written before a throw are
                    // still rebuilt. A rebuild error is caught here, so it never hides the write's
                    // own exception.
                    RebuildIfNeeded(rebuildAllConfigurations);
                }
                catch (Exception rebuildError)
                {
                    rebuildFailed = true;
                    SyncLog.Write("Rebuild after sync threw: " + rebuildError.Message);
                }
                finally
                {
                    rebuildTimer.Stop();
                    SyncLog.Write($"Wrote {writeCount} equations, skipped {skipCount}, failed {failedWrites.Count} " +
                        $"write={writeTimer.ElapsedMilliseconds}ms rebuild={rebuildTimer.ElapsedMilliseconds}ms " +
                        $"allConfigurations={rebuildAllConfigurations}");
                    // The intro is dropped when the write threw, because the first pass's message
                    // would then introduce a sync that never finished.
                    WarnAboutFailures(wrote ? intro : null);
                }
            }
        }

        //after the sync has run, so the message comes last and closes the sync instead of turning up in the middle of it
        private void WarnAboutFailures(string intro)
        {
            List<string> problems = new List<string>();

            if (failedWrites.Count > 0)
            {
                //the names of every value that was not written
                SyncLog.Write($"Could not write {failedWrites.Count} values: {string.Join(", ", failedWrites.Distinct())}");
                string label = failedWrites.Count == 1 ? "1 value" : $"{failedWrites.Count} values";
                problems.Add($"{label} could not be written. This usually means the syn_ variables were created " +
                    "before size configurations were turned on. Please delete all syn_ variables and re-sync all values.");
            }
            if (rebuildFailed)
            {
                problems.Add("The values were written, but SolidWorks could not rebuild the model. " +
                    "Please press Ctrl+Q to rebuild it.");
            }
            if (problems.Count > 0)
            {
                dialog.Warning(WithIntro(intro, string.Join("\n\n", problems)));
            }
        }

        //a sync runs two passes and each one ends with a message, so the second message carries the first along. the intro is
        //null when the write failed
        private static string WithIntro(string intro, string message)
        {
            return intro == null ? message : intro + "\n\n" + message;
        }

        //rebuilds only when something was written or the part already needs a rebuild; a failed rebuild is reported through
        //its return value
        private void RebuildIfNeeded(bool rebuildAllConfigurations)
        {
            const int swNeedsRebuild = 1;

            // The part is rebuilt when this sync wrote something or when the part already carries
            // the needs-rebuild flag from earlier work, so a sync that writes nothing still leaves
            // an up-to-date model.
            if (writeCount == 0 && (swModel.Extension.NeedsRebuild2 & swNeedsRebuild) == 0)
            {
                return;
            }
            //applies the dimension values that need no rebuild, in case the document is left without one
            swEqnMgr.EvaluateAll();
            //an open sketch keeps a rebuild from finishing, so leave the rebuild with its sketch
            if (swModel.SketchManager.ActiveSketch != null)
            {
                SyncLog.Write("Rebuild skipped because a sketch is open");
                return;
            }
            bool topLevelRebuildSucceeded = rebuildAllConfigurations
                ? swModel.Extension.EditRebuildAll()
                : swModel.EditRebuild3();
            if (!topLevelRebuildSucceeded)
            {
                rebuildFailed = true;
                SyncLog.Write("Rebuild after sync reported a failure");
            }
        }

        public bool SetGeometry(Bike bike, bool _syncSizes, ModelDoc2 model, string intro = null)
        {
            if (!SetInterfaces(model))
            {
                dialog.Error("Cannot set data to model.");
                return false;
            }

            Dictionary<string, float[]> geo = bike.geometry.ToDict();
            string[] geoNames = bike.geometry.GetVarNames();
            string[] pointNames = bike.pointNames;
            string[] varNames = pointNames.Concat(geoNames).ToArray();

            int numSizes = bike.geometry.GetNumberSizes();
            // A single size has nothing to spread across configurations, so it is written like a
            // part without sizes.
            bool syncSizes = _syncSizes && numSizes > 1;

            // Configurations cannot be added while a sketch is open, so the sync stops before any
            // write.
            if (syncSizes &&
                ((string[])swModel.GetConfigurationNames()).Length < bike.geometry.name.Length &&
                swModel.SketchManager.ActiveSketch != null)
            {
                dialog.Error("Size configurations need to be added. Please exit the sketch and sync again.");
                return false;
            }
            if (syncSizes && CheckNumberConfigs(bike.geometry.name) && !SetInterfaces(model))
            {
                //the interfaces are read again after configurations were added
                dialog.Error("Cannot set data to model.");
                return false;
            }
            if (swEqnMgr == null)
            {
                dialog.Error("Failed to get the equation manager");
                return false;
            }

            string activeConfig = swConfigMgr.ActiveConfiguration.Name;
            string[] configs = syncSizes
                ? (string[])swModel.GetConfigurationNames()
                : new[] { activeConfig };
            int numConfigs = configs.Length;
            //how many sizes of each set to record; the smallest set decides how far the per-size record can reach
            int recordedSizes = Math.Min(numConfigs, geoNames.Min(name => geo[name].Length));
            //the value a new variable starts as before an equation is written
            Dictionary<string, float> initialValues = InitialValues(bike, geo, numConfigs);
            WriteThenRebuild(syncSizes, () =>
            {
                Dictionary<string, int> eqLocation = LocateVariables(varNames);
                //read what each size held at the last sync before anything changes
                if (syncSizes)
                {
                    LoadSizeValues(configs, geoNames, recordedSizes);
                }

                //report progress while the values are written
                using (IXProgress progress = app.CreateProgress())
                {
                    progress.SetStatus("Setting values...");
                    int numPoints = pointNames.Length / 2;
                    //one step per value and one per point
                    float numAll = geoNames.Length + numPoints;
                    int writeNum = 0;

                    //the values that differ per size first
                    string[] perSize = geoNames.Where(name => HasValuePerSize(geo[name], numConfigs)).ToArray();
                    foreach (string varName in perSize)
                    {
                        int eqIdx = EnsureVariable(eqLocation, varName, syncSizes, initialValues);
                        SetEquationPerSize(eqIdx, varName, geo[varName], activeConfig, configs);
                        progress.Report(writeNum / numAll);
                        writeNum++;
                    }

                    for (int i = 0; i < numPoints; i++)
                    {
                        int xEqIdx = i * 2;
                        int yEqIdx = i * 2 + 1;
                        float x = bike.points[i, 0];
                        float y = bike.points[i, 1];
                        string xName = pointNames[xEqIdx];
                        string yName = pointNames[yEqIdx];

                        // The points always hold one value for all configurations, whichever sizes
                        // mode is on.
                        SetEquation(EnsureVariable(eqLocation, xName, syncSizes, initialValues), xName, x, numConfigs);
                        SetEquation(EnsureVariable(eqLocation, yName, syncSizes, initialValues), yName, y, numConfigs);
                        progress.Report(writeNum / numAll);
                        writeNum++;
                    }

                    //the remaining values, which hold for every size
                    foreach (string varName in geoNames.Except(perSize))
                    {
                        int eqIdx = EnsureVariable(eqLocation, varName, syncSizes, initialValues);
                        SetEquationPerSize(eqIdx, varName, geo[varName], activeConfig, configs);
                        progress.Report(writeNum / numAll);
                        writeNum++;
                    }
                }
            }, intro);
            // The record is saved and the success message shown only when every write and the
            // rebuild succeeded. A partial sync never leaves a record that later syncs would
            // trust.
            if (failedWrites.Count == 0 && !rebuildFailed)
            {
                if (syncSizes && writeCount > 0)
                {
                    //records what every size now holds, so the next sync can skip sizes that match
                    SaveSizeValues(configs, geoNames, geo, recordedSizes);
                }
                dialog.Info(WithIntro(intro, DescribeSync()));
            }

            return true;
        }

        //the value a variable starts as when it is created: the points, and the values that hold for every size
        private static Dictionary<string, float> InitialValues(Bike bike, Dictionary<string, float[]> geo, int numConfigs)
        {
            Dictionary<string, float> values = new Dictionary<string, float>();
            string[] pointNames = bike.pointNames;
            for (int i = 0; i < pointNames.Length / 2; i++)
            {
                values[pointNames[i * 2]] = bike.points[i, 0];
                values[pointNames[i * 2 + 1]] = bike.points[i, 1];
            }
            foreach (KeyValuePair<string, float[]> entry in geo
                .Where(entry => entry.Value.Length >= 1 && !HasValuePerSize(entry.Value, numConfigs)))
            {
                values[entry.Key] = entry.Value[0];
            }
            return values;
        }

        //a value that changes with the size has one number per size; anything else is a single value that holds for all of them
        private static bool HasValuePerSize(float[] values, int numConfigs)
        {
            return Math.Min(numConfigs, values.Length) > 1;
        }

        //the message that ends a successful sync, so it says what really happened
        private string DescribeSync()
        {
            if (writeCount == 0)
            {
                return "Everything is already up to date, so nothing was written.";
            }
            if (changes.Count == 0)
            {
                return "All bike variables successfully set";
            }
            string listed = string.Join("\n", changes.Take(MaxListedChanges));
            int hidden = changes.Count - MaxListedChanges;
            return "Bike variables updated:\n\n" + listed + (hidden > 0 ? $"\n\nand {hidden} more" : "");
        }

        //reads the values each size held at the last sync, so a size that matches is skipped even when it is not
        //the one shown. the record belongs to exactly these names and this many sizes, otherwise it is ignored
        private void LoadSizeValues(string[] configs, string[] geoNames, int numSizes)
        {
            string key = SizeRecordKey(geoNames);
            string[][] records = new string[numSizes][];
            for (int size = 0; size < numSizes; size++)
            {
                string stored = swModel.Extension.get_CustomPropertyManager(configs[size]).Get(SizeValuesProperty) ?? "";
                records[size] = stored.Split('|');
                //any malformed record means the whole record was made for other entries, so none of it is trusted
                if (records[size].Length != geoNames.Length + 1 || records[size][0] != key)
                {
                    // Returning here leaves previousSizeValues empty, so every size is written
                    // this time.
                    return;
                }
            }
            for (int i = 0; i < geoNames.Length; i++)
            {
                int field = i + 1;
                // One array per name holds that name's value in each size, in configuration order.
                previousSizeValues[geoNames[i]] = records.Select(record => record[field]).ToArray();
            }
        }

        //stores each size's values as one text property of its configuration, behind the key of the names
        private void SaveSizeValues(string[] configs, string[] geoNames, Dictionary<string, float[]> geo, int numSizes)
        {
            string key = SizeRecordKey(geoNames);
            for (int size = 0; size < numSizes; size++)
            {
                int thisSize = size;
                // The copy of the loop index gives the lambda its own value for this size.
                string values = string.Join("|", geoNames.Select(name => FormatNumber(geo[name][thisSize])));
                swModel.Extension.get_CustomPropertyManager(configs[size])
                    .Add3(SizeValuesProperty, (int)swCustomInfoType_e.swCustomInfoText, key + "|" + values, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
        }

        //removes the record, so a record that no longer matches never makes a later sync skip a size.
        //it goes the first time a size is actually changed and stays away for the rest of that sync
        private void ForgetSizeValues(string[] configs)
        {
            if (sizeRecordForgotten)
            {
                return;
            }
            // The flag is set before the deletes, so the delete loop runs at most once per sync
            // even if one of the deletes throws.
            sizeRecordForgotten = true;
            foreach (string configName in configs)
            {
                swModel.Extension.get_CustomPropertyManager(configName)
                    .Delete2(SizeValuesProperty);
            }
        }

        //which names the record was made for, in their order. the size count is checked on its own
        private static string SizeRecordKey(string[] geoNames)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                // This keeps the first 4 bytes of the hash as 8 hex characters. Another set or
                // order of names gives a different key, so its record is rejected on load.
                return BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", geoNames))), 0, 4).Replace("-", "");
            }
        }

        public bool SetAtomic(BikeChanges changes, bool _syncSizes, ModelDoc2 model)
        {
            if (!SetInterfaces(model))
            {
                dialog.Error("Cannot set data to model.");
                return false;
            }

            Bike bike = new Bike();
            Geometry geometry = new Geometry();
            string[] geoNames = geometry.GetVarNames();
            string[] varNames = bike.pointNames.Concat(geoNames).ToArray();
            string[] configs = (string[])swModel.GetConfigurationNames();
            int numConfigs = configs.Length;
            bool syncSizes = _syncSizes && numConfigs > 1;

            if (swEqnMgr == null)
            {
                dialog.Error("Failed to get the equation manager");
                return false;
            }
            Dictionary<string, int> eqLocation = LocateVariables(varNames);

            // An update writes only existing variables. It never creates them, so every variable
            // must be present first.
            if (varNames.Any(name => !eqLocation.ContainsKey(name)))
            {
                dialog.Error("Variables are missing. Please sync all data before attempting an update.");
                return false;
            }

            string activeConfig = swConfigMgr.ActiveConfiguration.Name;
            string[] activeOnly = new[] { activeConfig };
            string[] writeConfigs = syncSizes ? configs : activeOnly;
            int writeNumConfigs = writeConfigs.Length;
            WriteThenRebuild(syncSizes, () =>
            {
                foreach (BikeChanges.PointChange change in changes.points)
                {
                    // The points are written to every configuration only when sizes are synced.
                    // Otherwise they go to the active configuration alone.
                    SetEquation(eqLocation[change.key], change.key, change.value, writeNumConfigs);
                }
                foreach (BikeChanges.GeoChange change in changes.geometry)
                {
                    SetEquationPerSize(eqLocation[change.key], change.key, change.values, activeConfig, writeConfigs);
                }
            });
            return true;
        }

        //brings the part's configuration names and order in line with the sizes.
        //missing configurations are added, and the user is returned to the active configuration afterwards
        private bool CheckNumberConfigs(string[] sizeNames)
        {
            bool addedConfig = false;
            //the first new configuration activates as it is added; return the user to theirs afterwards
            string returnTo = null;
            int numSizes = sizeNames.Length;
            string[] configs = (string[])swModel.GetConfigurationNames();
            for (int i = 0; i < numSizes; i++)
            {
                if (i < configs.Length)
                {
                    ((Configuration)swModel.GetConfigurationByName(configs[i])).Name = sizeNames[i];
                }
                else
                {
                    returnTo = returnTo ?? swConfigMgr.ActiveConfiguration.Name;
                    // The true here is the argument that decides whether the new configuration
                    // becomes active. That activation is why the active name is kept beforehand in
                    // returnTo.
                    if (swConfigMgr.AddConfiguration2(sizeNames[i], "", null, 0, null, "", true) == null)
                    {
                        throw new InvalidOperationException($"SolidWorks could not add a configuration for size {sizeNames[i]}.");
                    }
                    addedConfig = true;
                }
            }
            if (addedConfig && !swModel.ShowConfiguration2(returnTo))
            {
                //the sync runs in every configuration after this, so it never depends on leaving the active one behind
                SyncLog.Write("Could not return to the configuration the user was on");
            }
            return addedConfig;
        }

        private Dictionary<string, int> LocateVariables(string[] varNames)
        {
            int numEq = swEqnMgr.GetCount();
            string[] eqText = new string[numEq];
            equationsBeforeSync = new string[numEq];
            for (int i = 0; i < numEq; i++)
            {
                equationsBeforeSync[i] = swEqnMgr.get_Equation(i);
                // The variable name is the text between the first pair of double quotes. For
                // "syn_a" = 5, the split gives ["", "syn_a", " = 5"], and element 1 is the name.
                eqText[i] = equationsBeforeSync[i].Split('"')[1];
            }

            Dictionary<string, int> eqLocation = new Dictionary<string, int>();
            foreach (string name in varNames)
            {
                // Only the first equation with a given name is used. Any duplicate after it is
                // left untouched.
                int idx = Array.FindIndex(eqText, e => e == name);
                if (idx >= 0)
                {
                    eqLocation[name] = idx;
                }
            }
            return eqLocation;
        }

        //returns the index of a variable's equation, creating the equation when the part has not got one yet.
        //a syncSizes part gets new equations for all configurations at once
        private int EnsureVariable(Dictionary<string, int> eqLocation, string key, bool syncSizes, Dictionary<string, float> initialValues)
        {
            if (eqLocation.TryGetValue(key, out int existing))
            {
                return existing;
            }

            // The new equation is appended at the end. The index it comes back with is used, not
            // this requested one.
            int appendIdx = swEqnMgr.GetCount();
            //starts at the value the sync is about to write, so a write that fails always leaves the variable what it should be.
            //a zero left from starting empty is a length of zero once a value is refused
            string equation = initialValues.TryGetValue(key, out float start)
                ? EquationText(key, start)
                : "\"" + key + "\" = 0";
            // With sizes synced, a new equation applies to all configurations at once. Add2 adds
            // it for the active configuration only.
            int result = syncSizes
                ? swEqnMgr.Add3(appendIdx, equation, false, (int)swInConfigurationOpts_e.swAllConfiguration, null)
                : swEqnMgr.Add2(appendIdx, equation, false);
            if (result < 0)
            {
                throw new InvalidOperationException($"SolidWorks could not create the variable {key}.");
            }
            // The location is recorded, so a later lookup of the same name in this sync finds it
            // instead of adding it again.
            eqLocation[key] = result;
            //remembered so the rest of this sync treats it as newly created
            createdEquations[result] = equation;
            writeCount++;
            return result;
        }

        private static string EquationText(string varName, float value)
        {
            return "\"" + varName + "\" = " + FormatNumber(value);
        }

        private static string FormatNumber(float value)
        {
            // Numbers are formatted with the invariant culture, so the decimal separator is always
            // a dot, with up to 6 decimals and no trailing zeros. For example, 1.50f becomes
            // "1.5".
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        //writes one value that holds for every configuration
        private void SetEquation(int eqIdx, string varName, float value, int numConfigs)
        {
            string equation = EquationText(varName, value);

            //an equation this sync created with this value needs no further write
            if (createdEquations.TryGetValue(eqIdx, out string created) && SketchService.SameEquation(created, equation))
            {
                return;
            }

            //whether the part already held this exact equation when the sync started
            bool alreadySet = IsAlreadySet(eqIdx, equation);
            //skipped only when it also holds that value for every configuration
            if (alreadySet && HoldsOneValue(eqIdx, numConfigs))
            {
                skipCount++;
                return;
            }
            // The change is listed only for equations that existed when the sync started.
            // Equations appended during the sync have no old text to show.
            if (!alreadySet && eqIdx < equationsBeforeSync.Length)
            {
                changes.Add(varName + ": " + SketchService.EquationRightSide(equationsBeforeSync[eqIdx])
                    + " > " + FormatNumber(value));
            }

            if (numConfigs > 1)
            {
                //when the option cannot be set for all configurations, the text is still written directly
                if (swEqnMgr.SetEquationAndConfigurationOption(eqIdx, equation, (int)swInConfigurationOpts_e.swAllConfiguration, null) == -1
                    && !ReplaceEquation(eqIdx, equation))
                {
                    failedWrites.Add(varName);
                    return;
                }
            }
            else
            {
                swEqnMgr.set_Equation(eqIdx, equation);
            }
            writeCount++;
        }

        //whether the equation holds one value for every configuration instead of a number of its own for each size
        private bool HoldsOneValue(int eqIdx, int numConfigs)
        {
            // With 1 configuration or none, the equation always counts as holding one value.
            return numConfigs <= 1 || swEqnMgr.GetConfigurationOption(eqIdx) == (int)swInConfigurationOpts_e.swAllConfiguration;
        }

        //writes the equation text directly and checks it reads back as written
        private bool ReplaceEquation(int eqIdx, string equation)
        {
            swEqnMgr.set_Equation(eqIdx, equation);
            return SketchService.SameEquation(swEqnMgr.get_Equation(eqIdx), equation);
        }

        //records what one per size write came to
        private void CountPerSizeWrite(string varName, int result)
        {
            if (result == -1)
            {
                failedWrites.Add(varName);
                return;
            }
            writeCount++;
        }

        //whether the part already holds this equation exactly as the sync would write it
        private bool IsAlreadySet(int eqIdx, string equation)
        {
            return eqIdx < equationsBeforeSync.Length
                && SketchService.SameEquation(equationsBeforeSync[eqIdx], equation);
        }

        //writes an equation this sync created once per distinct value, for the sizes that share it. the active configuration
        //is listed first in every write and its own group is written last, so it ends up holding its own value
        private void WriteCreatedPerSize(int eqIdx, string varName, float[] values, string[] configs, int activeConfigIdx)
        {
            // The groups are ordered false before true, so the group holding the active size is
            // written last.
            foreach (IGrouping<string, int> sizes in Enumerable.Range(0, values.Length).GroupBy(size => FormatNumber(values[size])).OrderBy(group => group.Contains(activeConfigIdx)))
            {
                // The active configuration leads every holders list, so each write includes it,
                // and only the last write decides its value.
                string[] holders = new[] { configs[activeConfigIdx] }
                    .Concat(sizes.Where(size => size != activeConfigIdx).Select(size => configs[size])).ToArray();
                int result = swEqnMgr.SetEquationAndConfigurationOption(eqIdx,
                    EquationText(varName, values[sizes.First()]), (int)swInConfigurationOpts_e.swSpecifyConfiguration, holders);
                CountPerSizeWrite(varName, result);
            }
        }

        //writes one value per size. with a single configuration it writes the one value for all of them
        private void SetEquationPerSize(int eqIdx, string varName, float[] values, string activeConfig, string[] configs)
        {
            //only as many sizes as there are both configurations and values
            int numConfigs = Math.Min(configs.Length, values.Length);
            if (numConfigs > 1)
            {
                // activeIdx is -1 when the active configuration is not in configs.
                int activeIdx = Array.FindIndex(configs, e => e == activeConfig);
                if (createdEquations.ContainsKey(eqIdx))
                {
                    ForgetSizeValues(configs);
                    WriteCreatedPerSize(eqIdx, varName, values.Take(numConfigs).ToArray(), configs, activeIdx);
                    return;
                }
                //every size's value as text, the way the record stores them
                string[] after = values.Take(numConfigs).Select(FormatNumber).ToArray();
                // The record is used only when it has one entry per size written now.
                bool knowsBefore = previousSizeValues.TryGetValue(varName, out string[] before) && before.Length == numConfigs;

                //skipped when every size matches the record and the active size's equation already holds its value
                if (knowsBefore && before.SequenceEqual(after)
                    && activeIdx >= 0 && activeIdx < numConfigs
                    && IsAlreadySet(eqIdx, EquationText(varName, values[activeIdx])))
                {
                    // Each size counts as one skip.
                    skipCount += numConfigs;
                    return;
                }
                if (knowsBefore)
                {
                    changes.AddRange(Enumerable.Range(0, numConfigs)
                        .Where(size => before[size] != after[size])
                        .Select(size => varName + " (" + configs[size] + "): " + before[size] + " > " + after[size]));
                }

                //the record no longer matches once this equation changes
                ForgetSizeValues(configs);
                //every other size is written together with the active one, then the active size on its own,
                //so it ends with its own value
                for (int size = 0; size < numConfigs; size++)
                {
                    if (size == activeIdx)
                    {
                        continue;
                    }
                    string[] holders = { configs[activeIdx], configs[size] };
                    int result = swEqnMgr.SetEquationAndConfigurationOption(eqIdx, EquationText(varName, values[size]), (int)swInConfigurationOpts_e.swSpecifyConfiguration, holders);
                    CountPerSizeWrite(varName, result);
                }
                // This is false when the active configuration lies beyond the sizes being written.
                // In that case no write for the active size alone is made.
                if (activeIdx < numConfigs)
                {
                    string[] holders = { configs[activeIdx] };
                    int result = swEqnMgr.SetEquationAndConfigurationOption(eqIdx, EquationText(varName, values[activeIdx]), (int)swInConfigurationOpts_e.swSpecifyConfiguration, holders);
                    CountPerSizeWrite(varName, result);
                }
            }
            else
            {
                //the value in the UI is the one shared by every configuration
                ForgetSizeValues((string[])swModel.GetConfigurationNames());
                // Here numConfigs is at most 1, so this writes a single value through
                // set_Equation.
                SetEquation(eqIdx, varName, values[0], numConfigs);
            }
        }

    }
}
