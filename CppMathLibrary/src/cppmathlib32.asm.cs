using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
namespace CppMathLibrary
{
	/// <summary>
	/// Both evaluation methods return false when the term is not handled, letting the host try
	/// other handlers.
	/// </summary>
	internal interface IFunction
	{
		[return: MarshalAs(UnmanagedType.U1)]
		bool ExpressionEvaluation(Term p0, Term[][] p1, ref Store p2, ref Term[] p3);
		[return: MarshalAs(UnmanagedType.U1)]
		bool NumericEvaluation(Term p0, TNumber[] p1, ref TNumber p2);
		TermInfo GetTermInfo(string lang);
		Term Info
		{
			get;
		}
	}
}
