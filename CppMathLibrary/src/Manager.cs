/*
 * Scans this assembly for IFunction classes and routes evaluation requests to them. Initialize
 * must run first: it builds one instance per argument count listed in a class's public static
 * Arguments field and collects their term descriptions into TermsHandled. The two evaluation
 * methods then hand a function term to the first instance whose Info equals it and return its
 * answer, or false when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
namespace CppMathLibrary
{
    public class Manager : IDisposable
    {
        /// <summary>
        /// Null until Initialize runs, so either evaluation method throws if called before it.
        /// </summary>
        private static List<IFunction> functions;

        public static TermInfo[] TermsHandled;
        public static string AssemblyPath
        {
            get
            {
                // CodeBase is a URI string, so it is converted to a local file path.
                return new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            }
        }
        public static string LogFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(AssemblyPath), "log.txt");
            }
        }
        public static void Initialize()
        {
            functions = new List<IFunction>();
            TermsHandled = new TermInfo[0];
            List<TermInfo> termInfos = new List<TermInfo>();
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.IsClass && typeof(IFunction).IsAssignableFrom(type))
                {
                    // Classes without this field are skipped; each listed count yields a separate
                    // instance built through a constructor taking that int, so counts {1, 2}
                    // register two entries.
                    FieldInfo field = type.GetField("Arguments", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField);
                    if (field != null)
                    {
                        int[] argumentCounts = (int[])field.GetValue(null);
                        foreach (int argumentCount in argumentCounts)
                        {
                            functions.Add((IFunction)Activator.CreateInstance(type, new object[] { argumentCount }));
                        }
                    }
                }
            }
            foreach (IFunction function in functions)
            {
                termInfos.Add(function.GetTermInfo(GlobalParams.CurLang3Letter));
            }
            TermsHandled = termInfos.ToArray();
        }
        public static void LogInfo(string s)
        {
			// Appends one timestamped line per call, creating log.txt beside the assembly if it is
			// absent.
			File.AppendAllText(LogFile, String.Format("{0} {1} {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), s, Environment.NewLine), Encoding.UTF8);
        }
		
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ExpressionEvaluation(Term expr, Term[][] args, ref Store store, ref Term[] terms)
        {
            // Non-function terms are declined with false.
            if (expr.Type != TermType.Function)
            {
                return false;
            }
            foreach (IFunction function in functions)
            {
                // The first registered instance whose Info equals the term handles it, so
                // registration order decides when several match.
                if (function.Info.Equals(expr))
                {
                    return function.ExpressionEvaluation(expr, args, ref store, ref terms);
                }
            }
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool NumericEvaluation(Term expr, TNumber[] args, ref TNumber result)
        {
            if (expr.Type != TermType.Function)
            {
                return false;
            }
            foreach (IFunction function in functions)
            {
                if (function.Info.Equals(expr))
                {
                    return function.NumericEvaluation(expr, args, ref result);
                }
            }
            return false;
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
