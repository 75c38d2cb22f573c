using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using OctaveCppMathLibrary.Properties;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace OctaveCppMathLibrary
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginMathNumericEvaluation // plugin interfaces (for other kind of plugins see the appropriate reference).
    {
        private TermInfo[] terms;
        private AssemblyInfo[] dependences;
        
        #region Additional properties and methods
        
        public AssemblyInfo[] Dependences
        {
            get { return dependences; }
        }
        
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, and LocalPath turns it into a plain file system path.
                string codeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                return Path.GetDirectoryName(codeBase);
            }
        }

        public string AssemblyTitle
        {
            get
            {
                object[] attribs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attribs.Length > 0)
                {
                    AssemblyTitleAttribute attrib = (AssemblyTitleAttribute)attribs[0];
                    // An empty title falls back to the assembly file name.
                    if (attrib.Title != "")
                        return attrib.Title;
                }
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string LogFile
        {
            get { return Path.Combine(Plugin.AssemblyDirectory, "log.txt"); }
        }
        
        public static string OctaveConfigFile
        {
            get { return Path.Combine(Plugin.AssemblyDirectory, "octave.xml"); }
        }
        
        public static string CppMathLibrary
        {
            // The file name depends on process bitness, for example cppmathlib32.dll in a 32-bit
            // process.
            get { return Path.Combine(Plugin.AssemblyDirectory, string.Format("cppmathlib{0}.dll", Is64Bit ? "64" : "32")); }
        }

        private static bool Is64Bit
        {
            // A pointer size of 8 bytes means the process runs as 64-bit.
            get { return Marshal.SizeOf(typeof(IntPtr)) == 8; }
        }

        private static bool CanWrite(string path)
        {
            // Demand throws when write access is not granted. In that case logging is skipped
            // instead of failing.
            var fileIOPerm = new FileIOPermission(FileIOPermissionAccess.Write, path);
            try
            {
                fileIOPerm.Demand();
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public static void LogInfo(string text)
        {
            if (!CanWrite(Plugin.LogFile))
                return;
            File.AppendAllText(Plugin.LogFile, string.Format("{0} {1} [INFO ] {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), text, Environment.NewLine), System.Text.Encoding.UTF8);
        }
        
        public static void LogError(string text)
        {
            if (!CanWrite(Plugin.LogFile))
                return;
            File.AppendAllText(Plugin.LogFile, string.Format("{0} {1} [ERROR] {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), text, Environment.NewLine), System.Text.Encoding.UTF8);
        }
        
        public static void Unzip(byte[] ByteArray, string DestPath)
        {
            // SharpZipLib is loaded from the embedded bytes and used only through reflection, so
            // no separate SharpZipLib file has to sit next to the add-in.
            Assembly asm = Assembly.Load(Resources.SharpZipLib);
            Type zipInType  = asm.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
            Type zipEntType = asm.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");
            object zipInStr = Activator.CreateInstance(zipInType, new MemoryStream(ByteArray));
            object zipEntry;
            // GetNextEntry returns null after the last entry, which ends the loop.
            while ((zipEntry = zipInType.InvokeMember("GetNextEntry", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, zipInStr, null)) != null)
            {
                bool isFile      = (bool)zipEntType.GetProperty("IsFile").GetValue(zipEntry, null);
                bool isDirectory = (bool)zipEntType.GetProperty("IsDirectory").GetValue(zipEntry, null);
                string entryName = (string)zipEntType.GetProperty("Name").GetValue(zipEntry, null);
                
                if (!string.IsNullOrEmpty(entryName))
                {
                    // Entry names are relative, so they are resolved under DestPath.
                    entryName = Path.Combine(DestPath, entryName);
                    // An error on one entry is logged and unpacking continues with the next
                    // entry.
                    try
                    {
                        if (isDirectory)
                        {
                            // Existing directories are left as they are. Existing files are not
                            // overwritten either, so files from an earlier unpack are kept.
                            if (Directory.Exists(entryName))
                                continue;
                            Directory.CreateDirectory(entryName);
                        }
                        else if (isFile && !File.Exists(entryName))
                        {
                            int size = 2048;
                            var data = new byte[2048];
                            using (var fs = File.Create(entryName))
                            {
                                do
                                {
                                    // Read returns 0 at the end of the current entry. Writing zero
                                    // bytes is harmless, and the loop then stops.
                                    size = (int)zipInType.InvokeMember("Read", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, zipInStr, new object[] { data, 0, data.Length });
                                    fs.Write(data, 0, size);
                                } while (size > 0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A file that failed part way is deleted, so the next unpack writes it again.
                        if (isFile && File.Exists(entryName))
                            File.Delete(entryName);
                        LogError(string.Concat("[Plugin.Unzip()] ", e.Message));
                    }
                }
            }
            // Closing the zip stream also closes the MemoryStream it wraps.
            zipInType.InvokeMember("Close", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, zipInStr, null);
        }
        
        #endregion
        
        #region Mandatory methods of any plugin
        
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            List<TermInfo> terms_ = new List<TermInfo>();
            // The terms are copied into a new array and each one is logged. If Initialize failed,
            // this returns an empty array.
            foreach (var term in terms)
            {
                terms_.Add(term);
                LogInfo(string.Format("[Plugin.Initialize()] {0}({1}) - {2}", term.Text, term.ArgsCount, term.Description)); // log informations
            }
            return terms_.ToArray();
        }

        /// <summary>
        /// Inizialize of the plugin.
        /// instance operations should they be performed here in the case where some exception arise,
        /// it might cause a damage to the system, for instance the SMath Studio freeze and crash
        /// (or never start), it is strongly suggested to do not perform "heavy" operations here (the most
        /// expensive should be implemented inside the methods of IPluginHandleEvaluation sub-interfaces).
        /// After this method is called the methods GetTermsHandled() will return the terms managed
        /// by this instance of plugin, therefore be sure that all terms are created.
        /// </summary>
        public void Initialize()
        {
            // first of all: log information on initialization of plugin
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            int days = version.Build;
            int seconds = version.Revision;
            // Build and Revision follow the automatic version scheme: Build is days since
            // 2000-01-01 and Revision is seconds since midnight divided by two. For example, Build
            // 100 and Revision 3600 give 2000-04-10 at 02:00:00.
            DateTime CompileTime = (new DateTime(2000, 1, 1)).AddDays(days);
            CompileTime = CompileTime.AddSeconds(2 * seconds);
            LogInfo(string.Format("{0}, version {1}, {2} {3}", AssemblyTitle, version, CompileTime.ToLongDateString(), CompileTime.ToLongTimeString()));
            
            // suppose to fit to the last version of SMath Studio, particularly it depends on the core provided by this application (the core is always compatible to the previous releases)
            dependences = new AssemblyInfo[]{ new AssemblyInfo("SMath Studio", new Version("0.98"), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };

            // list of functions handled by this plugin (for the .NET part)
            terms = new TermInfo[0];
            // inizialization should be done here
            try
            {
                Unzip(Resources.octave, Plugin.AssemblyDirectory);
                LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);
                // Throwing here skips loading the library, so terms stays the empty array and the
                // add-in loads with no functions.
                if (Is64Bit) throw new Exception("64bit platform not supported.");
                // load libraries
                Assembly asm = Assembly.LoadFile(CppMathLibrary);
                Type mgr = asm.GetType("CppMathLibrary.Manager");
                // call the initialization method (that is available for all CppAddins)
                mgr.InvokeMember("Initialize", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
                // TermsHandled is read only after the library's Initialize has run, which fills
                // it.
                terms = (TermInfo[])mgr.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public).GetValue(null);
            }
            catch(Exception e)
            {
                // Any failure during unpacking or loading is only logged, so Initialize does not
                // throw into the host.
                LogError(string.Concat("[Plugin.Initialize()] ", e.Message)); // log error!
            }
            // This line also runs after a failure, and then it reports 0 functions.
            LogInfo(string.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", terms.Length));
        }
        
        /// <summary>
        /// Close any instance of .NET implementation, (for instance) release files e close connections.
        /// It is strongly suggested to avoid "heavy" operatations.
        /// (MUST NOT THROW EXCEPTION!!!)
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Deleting the log here limits it to one session. Errors are swallowed because
                // Dispose must not throw.
                if (File.Exists(Plugin.LogFile))
                    File.Delete(Plugin.LogFile);
            }
            catch{}
        }
        
        #endregion
        
        /// <summary>
        /// (Called each time a function that has the same name ot the ones returned by GetTermsHandled is involved).
        /// Perform the evaluation (or the solution) of a function (or a math-structure).
        /// This method is called by the expression's evaluator and the method "Initialize()" was successfully performed.
        /// </summary>
        /// <param name="root">Function (or math-structure) to solve.</param>
        /// <param name="args">Arguments of the function (or math-structure), the first array of arguments contains math-operator args.</param>
        /// <param name="context">Current session variables (can be empty) and settings of evaluator's engine.
        /// When the evaluator calls this method the context has already a copy of the caller's session variables, therefore this parameter MUST BE: context = context Union this.Session</param>
        /// <param name="result">Result of the solution.</param>
        /// <returns>true if you wish to override the default behavior of the evaluator and replace the result with your evaluation, false otherwise.</returns>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Only function terms are passed to the library.
            if (root.Type != TermType.Function) return false; // meanless
            
            // The library is resolved again on every call instead of reusing the type found in
            // Initialize.
            Assembly asm = Assembly.LoadFile(CppMathLibrary); // load libraries
            Type mgr = asm.GetType("CppMathLibrary.Manager"); // type "Manager" of CppAddin
            TermInfo[] terms = (TermInfo[])mgr.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public).GetValue(null);
            // Matching uses name, function type and argument count, so a call with a different
            // number of arguments falls through and returns false.
            foreach (var term in terms) // avoid to call CppAddin perhaps
                if (new Term(term.Text, TermType.Function, term.ArgsCount).Equals(root))
                {
                    // The ref parameters are passed in an array so the reflected call can write
                    // back into it.
                    object[] par = new object[]{ root, args, context, result };
                    bool retVal = false;
                    try
                    {
                        retVal = (bool)mgr.InvokeMember("ExpressionEvaluation", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, par);
                        // InvokeMember writes ref arguments back into the par array, so the
                        // updated context and result must be read from par[2] and par[3].
                        // Assigning the locals alone would lose them.
                        context = (Store)par[2];
                        result = (Term[])par[3];

                    }
                    catch(Exception e)
                    {
                        LogError("[Plugin.ExpressionEvaluation()] " +
                                 string.Format("{0}({1}) {2}", root.Text, root.ArgsCount, e.Message));
                    }
                    // After an exception retVal is still false, so the evaluator keeps its default
                    // behaviour.
                    return retVal;
                }
            return false;
        }
        
        /// <summary>
        /// (Called each time a function that has the same name ot the ones returned by GetTermsHandled is involved).
        /// Arbitrary function that tends to improve the speed and the accuracy of due results.
        /// This method is called by the expression's evaluator and the method "Initialize()" was successfully performed.
        /// </summary>
        /// <param name="value">Function's signature.</param>
        /// <param name="args">Arguments of the function.</param>
        /// <param name="result">Result of any evaluation performed (if true out variable will be considered in place of resultant from standard procedure of evaluation).</param>
        /// <returns>Obvious.</returns>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            if (value.Type != TermType.Function) return false; // meanless

            // As in ExpressionEvaluation, the library is resolved again on each call.
            Assembly asm = Assembly.LoadFile(CppMathLibrary); // load libraries
            Type mgr = asm.GetType("CppMathLibrary.Manager"); // type "Manager" of CppAddin
            TermInfo[] terms = (TermInfo[])mgr.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public).GetValue(null);
            foreach (var term in terms) // avoid to call CppAddin perhaps
                if (new Term(term.Text, TermType.Function, term.ArgsCount).Equals(value))
                {
                    // result is passed in by value in the array, and the reflected call may
                    // replace it.
                    object[] par = new object[]{ value, args, result };
                    bool retVal = false;
                    try
                    {
                        retVal = (bool)mgr.InvokeMember("NumericEvaluation", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, par);
                        // The ref argument comes back through par[2], as in ExpressionEvaluation.
                        result = (TNumber)par[2];

                    }
                    catch(Exception e)
                    {
                        LogError("[Plugin.NumericEvaluation()] " +
                                 string.Format("{0}({1}) {2}", value.Text, value.ArgsCount, e.Message));
                    }
                    // After an exception this returns false, and the standard numeric evaluation
                    // is used instead.
                    return retVal;
                }
            return false;
        }
    } // end class Plugin
} // end namespace OctaveCppMathLibrary
