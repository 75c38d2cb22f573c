/*
 * Tests the plug-in through the members a host calls. xUnit makes a new instance for each test,
 * and its constructor deletes the log and then initializes, so log checks see only that run's
 * output. The tests cover the function list and log after Initialize, both evaluation paths of
 * owabs, unhandled calls returning false without touching their ref results, Unzip keeping a file
 * already present, Dispose removing the log, and the line format of Manager.LogInfo.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CppMathLibrary;
using OctaveCppMathLibrary;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

public class PluginTests
{
    private readonly Plugin plugin = new Plugin();

    public PluginTests()
    {
        File.Delete(Plugin.LogFile);
        plugin.Initialize();
    }

    [Fact]
    public void InitializeLoadsOwabsIn32BitProcess()
    {
        TermInfo[] terms = plugin.GetTermsHandled(new SessionProfile());
        // Exactly one function is expected: owabs, taking one argument.
        Assert.Equal(new[] { "owabs(1) the absolute value of the elements of X." },
            terms.Select(t => string.Format("{0}({1}) {2}", t.Text, t.ArgsCount, t.Description)));
        Assert.True(File.Exists(Plugin.OctaveConfigFile));
        string log = File.ReadAllText(Plugin.LogFile);
        Assert.Contains("Is64Bit() = False", log);
        Assert.Contains("Successfully. 1 functions loaded.", log);
        // The log must hold the plug-in DLL's last write date in the current culture's long date
        // form.
        string built = File.GetLastWriteTime(Path.Combine(Plugin.AssemblyDirectory, "OctaveCppMathLibrary.dll")).ToLongDateString();
        Assert.Contains(built, log);
        Assert.DoesNotContain("[ERROR]", log);
    }

    [Fact]
    public void OwabsByBothEvaluationPaths()
    {
        var matrix = new TNumber(new double[,] { { -1, 2 }, { 3.5, -4 } });
        var context = new Store();
        Term[] terms = null;
        Assert.True(plugin.ExpressionEvaluation(Owabs(1), new[] { matrix.ToTerms() }, ref context, ref terms));
        // Postfix result: elements row by row, then 2 rows and 2 columns, then mat, whose argument
        // count of 6 is the four elements plus the two sizes.
        Assert.Equal("1 2 3.5 4 2 2 mat", string.Join(" ", terms.Select(t => t.Text)));
        Assert.Equal(new Term("mat", TermType.Function, 6), terms.Last());

        TNumber number = null;
        Assert.True(plugin.NumericEvaluation(Owabs(1), new[] { matrix }, ref number));
        Assert.Equal(new double[,] { { 1, 2 }, { 3.5, 4 } }, number.Matrix);
        // A plain argument yields a plain number: -7 gives 7 with no matrix.
        Assert.True(plugin.NumericEvaluation(Owabs(1), new[] { new TNumber(-7) }, ref number));
        Assert.Null(number.Matrix);
        Assert.Equal(7, number.Value);
    }

    [Fact]
    public void UnhandledTermsLeaveTheResultAlone()
    {
        var context = new Store();
        Term[] terms = new Term[0];
        TNumber number = new TNumber(1);
        Term[] one = new TNumber(-1).ToTerms();
        // Same name but an operand, so it must not be matched as the function.
        Term notFunction = new Term("owabs", TermType.Operand, 1);
        Assert.False(plugin.ExpressionEvaluation(Owabs(2), new[] { one, one }, ref context, ref terms));
        Assert.False(plugin.ExpressionEvaluation(notFunction, new[] { one }, ref context, ref terms));
        // number is both an argument and the ref result; its value staying 1 shows the result was
        // not replaced.
        Assert.False(plugin.NumericEvaluation(Owabs(2), new[] { number, number }, ref number));
        Assert.False(plugin.NumericEvaluation(notFunction, new[] { number }, ref number));
        Assert.Empty(terms);
        Assert.Equal(1, number.Value);
    }

    [Fact]
    public void UnzipWritesNewFilesAndKeepsExistingOnes()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "kept.txt"), "old");
        var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable after disposing the archive writes the zip's
        // directory, so ToArray returns a complete archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (string name in new[] { "new.txt", "kept.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("zipped " + name);
        Plugin.Unzip(zip.ToArray(), dir);
        Assert.Equal("zipped new.txt", File.ReadAllText(Path.Combine(dir, "new.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "kept.txt")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DisposeDeletesTheLog()
    {
        // The constructor's Initialize recreated the log it had deleted.
        Assert.True(File.Exists(Plugin.LogFile));
        plugin.Dispose();
        Assert.False(File.Exists(Plugin.LogFile));
    }

    [Fact]
    public void ManagerLogInfoAppendsADatedLine()
    {
        Manager.LogInfo("first");
        Manager.LogInfo("second");
        string[] lines = File.ReadAllLines(Manager.LogFile);
        // Each line starts with the short date and a space and ends with a space and the message;
        // the last two lines are the two calls in order.
        Assert.StartsWith(DateTime.Now.ToShortDateString() + " ", lines[lines.Length - 1]);
        Assert.EndsWith(" second", lines[lines.Length - 1]);
        Assert.EndsWith(" first", lines[lines.Length - 2]);
    }

    private static Term Owabs(int argsCount)
    {
        return new Term("owabs", TermType.Function, argsCount);
    }
}
