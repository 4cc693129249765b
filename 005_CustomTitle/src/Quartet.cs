/*
 * Immutable four-value holder with value equality. Equals compares each field in order with its
 * default comparer, GetHashCode folds the four hashes, and ToString fills a resource format string
 * with all four values.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Quartet<T0, T1, T2, T3>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _third;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T3 _fourth;

	public T0 First => _first;

	public T1 Second => _second;

	public T2 Third => _third;

	public T3 Fourth => _fourth;

	[DebuggerHidden]
	public Quartet(T0 first, T1 second, T2 third, T3 fourth)
	{
		_first = first;
		_second = second;
		_third = third;
		_fourth = fourth;
	}

	[DebuggerHidden]
	public override bool Equals(object? obj)
	{
		// Reference identity returns true at once. A null or differently typed obj fails the
		// pattern match and returns false.
		if ((object)this != obj)
		{
			if (obj is Quartet<T0, T1, T2, T3> quartet && EqualityComparer<T0>.Default.Equals(_first, quartet._first) && EqualityComparer<T1>.Default.Equals(_second, quartet._second) && EqualityComparer<T2>.Default.Equals(_third, quartet._third) && EqualityComparer<T3>.Default.Equals(_fourth, quartet._fourth))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Multiplies and adds in field order, so moving values between fields generally changes
		// the hash. It uses the same comparers as Equals, so quartets that compare equal hash
		// alike.
		return (((ConstantPool.GetInt(5) * ConstantPool.GetInt(3) + EqualityComparer<T0>.Default.GetHashCode(_first)) * ConstantPool.GetInt(3) + EqualityComparer<T1>.Default.GetHashCode(_second)) * ConstantPool.GetInt(3) + EqualityComparer<T2>.Default.GetHashCode(_third)) * ConstantPool.GetInt(3) + EqualityComparer<T3>.Default.GetHashCode(_fourth);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = ResourceStrings.GetString(28818);
		object[] array = new object[ConstantPool.GetInt(6)];
		// Null fields become null arguments, which string.Format writes as empty text. Each slot's
		// index is taken from ConstantPool, as is the array size.
		array[ConstantPool.GetInt(0)] = _first?.ToString();
		array[ConstantPool.GetInt(1)] = _second?.ToString();
		array[ConstantPool.GetInt(4)] = _third?.ToString();
		array[ConstantPool.GetInt(7)] = _fourth?.ToString();
		return string.Format(null, format, array);
	}
}
