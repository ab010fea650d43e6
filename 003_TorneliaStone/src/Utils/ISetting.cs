/*
 * A factory creates named settings of type T with a default, and also stores or clears them. Each
 * setting can be read, set, modified through a function, deleted, checked, stored at once, or
 * given a new default.
 */
namespace Tornelia.Stone.Utils
{
	using System;

	public interface ISettingFactory
	{
		ISetting<T> Create<T>(string name, T defaultValue = default(T));

		void Store();

		void Clear();
	}

	public interface ISetting
	{
	}

	public interface ISetting<T> : ISetting, IEquatable<Setting>
	{
		new T Get();

		bool Set(T value);

		void Modify(Func<T, T> execute);

		new void Delete();

		bool Exists();

		void StoreImmediately();

		void OverrideDefault(T value);
	}
}
