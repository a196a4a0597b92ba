/*
 * Gives every command one shared execution wrapper. RunChonkCommand checks the license and copies
 * the document's model tolerance into Globals.absoluteTolerance. It then runs the command logic
 * and saves settings holding the tolerance as that logic left it. Any exception in these steps is
 * reported through Feedback and returned as Failure.
 */
using System;
using Chonk;
using Rhino;
using Rhino.Commands;
using PluginUtils;
using Utils;

namespace ChonkRhino8.Commands
{
    public abstract class ChonkBaseCommand : Command
    {
        /// <summary>
        /// Created on the first save and reused for later saves in the same session.
        /// </summary>
        private static ChonkSettings chonkSettings;
        
        public abstract Result CommandLogic(RhinoDoc doc);
        
        internal static Result RunChonkCommand(RhinoDoc doc, Func<RhinoDoc, Result> commandLogic)
        {
            try
            {
                var checkLicenseResult = Licensing.CheckLicense(doc, out _);
                if (checkLicenseResult != Result.Success) 
                {
                    // A failed license check is returned as is, before settings are loaded or
                    // logic runs.
                    return checkLicenseResult;
                }
                
                
                LoadChonkSettings(doc);

                //Run the command logic
                var result = commandLogic(doc);

                // Settings are saved whatever Result the logic returns, but not when it throws.
                SaveChonkSettings();
                
                return result;
            }
            catch(Exception ex)
            {
                Feedback.Give(ex.ToString());
                return Result.Failure;
            }
        }

        private static void SaveChonkSettings()
        {
            if(chonkSettings == null)
            {
                chonkSettings = new ChonkSettings();
            }
            
            chonkSettings.Tolerance = Globals.absoluteTolerance;
            
            string chonkSettingsPath = Utilities.GetChonkSettingsPath();
            
            Utils.IO.SaveSerialized(chonkSettings, chonkSettingsPath, true);
        }
        
        private static void LoadChonkSettings(RhinoDoc doc) => 
            Globals.absoluteTolerance = doc.ModelAbsoluteTolerance;
    }
}
