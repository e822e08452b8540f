/*
 * Subclass of Random whose two extra methods call Random.Next(int, int) and Random.NextDouble
 * through open-instance delegates. FE.GerDelegateByMethod creates those delegates once in the
 * static constructor. Each wrapper passes this as the first delegate argument, so the instance's
 * own generator state is used.
 */
using FortifyFix;

namespace System;

public class FortifyRandom : Random
{
    private static Func<Random, int, int, int> _Next;
	private static Func<Random, double> _NextDouble;

    static FortifyRandom()
    {
        // The (int, int) parameter types pick the ranged Next overload, and the Func's first
        // Random parameter receives the instance.
        _Next = FE.GerDelegateByMethod<Random, Func<Random, int, int, int>>("Next"
                                                                             , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                                             , new Type[] { typeof(int), typeof(int) }
                                                                             );

		// An empty parameter array matches the parameterless NextDouble.
		_NextDouble = FE.GerDelegateByMethod<Random, Func<Random, double>>("NextDouble"
                                                                             , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                                             , new Type[] { }
                                                                             );
    }

    public int FortifyNext(int minValue, int maxValue)
    {
        // minValue is inclusive and maxValue exclusive, so (1, 7) yields 1 to 6; minValue greater
        // than maxValue throws ArgumentOutOfRangeException.
        return _Next(this, minValue, maxValue);
    }

	public double FortifyNextDouble()
	{
		// Returns a double greater than or equal to 0.0 and less than 1.0.
		return _NextDouble(this);
	}

	internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(FortifyRandom));
        }
    }

}
