using System;

namespace CommonTypes
{
	public enum OpTypes
	{
		Real,
		Validate
	}

	public enum StatScopeType
	{
		Global,
		Day,
		Session,
		Event
	}

	public enum MissionTagType
	{
		NotInit,
		Race,
		Boss,
		Event
	}

	public enum EqualityType
	{
		EqualTo,
		LessThan,
		GreaterThan,
		LessThanOrEqual,
		GreaterThanOrEqual,
		NotEqual
	}

	public enum LiverySlot
	{
		Body,
		Stripes,
		Decals,
		Wheels
	}

	/// <summary>
	/// A list of handlers fired together.
	/// </summary>
	public class Command<T>
	{
		private Action<T> handlers;

		public void Fire(T arg) => handlers?.Invoke(arg);
	}

	/// <summary>
	/// A list of handlers fired together; AddUnique and -= keep a handler in it at most once.
	/// </summary>
	public class Command<T1, T2, T3>
	{
		private Action<T1, T2, T3> handlers;

		public void AddUnique(Action<T1, T2, T3> handler)
		{
			handlers -= handler;
			handlers += handler;
		}

		public static Command<T1, T2, T3> operator -(Command<T1, T2, T3> command, Action<T1, T2, T3> handler)
		{
			command.handlers -= handler;
			return command;
		}

		public void Fire(T1 arg1, T2 arg2, T3 arg3) => handlers?.Invoke(arg1, arg2, arg3);
	}
}
