namespace Tornelia.Stone
{
	using System.Collections.Generic;

	/// <summary>
	/// Minimalistic IoC container, allowing to Bind/Resolve basic types/classes
	/// </summary>
	public interface IContainer
	{
		T Resolve<T>();

		void BindToAsSignle<TBind, TTo>() where TTo : TBind;

		void BindAsSingle<T>();

		void BindInstance<T>(T instance);

		void BindToInstance<TBind, TTo>(TTo instance) where TTo : TBind;

		IEnumerable<System.Type> GetAllBindTypes();
	}
}
