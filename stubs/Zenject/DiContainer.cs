/*
 * Stand-in for the Zenject dependency-injection container, written from what Stone calls:
 * Bind<T>().To<TTo>().AsSingle(), Bind<T>().AsSingle(), Bind<T>().To<TTo>().FromInstance(x),
 * BindInstance(x) and Resolve<T>(). A concrete type is built through the constructor marked
 * [Inject], public or not, else its only constructor, with each parameter resolved in turn.
 * AsSingle gives one shared instance of the concrete type for every contract bound to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    /// <summary>
    /// This attribute can mark only constructors here, whereas Zenject's [Inject] also applies to
    /// fields, properties and methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class InjectAttribute : Attribute
    {
    }

    public class DiContainer
    {
        private readonly Dictionary<Type, Func<object>> _contracts = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> _singles = new Dictionary<Type, object>();

        /// <summary>
        /// A Bind not finished by AsSingle or FromInstance registers nothing here, so Resolve
        /// throws later. Zenject treats an unfinished binding as transient.
        /// </summary>
        public ContractBinder Bind<TContract>()
        {
            return new ContractBinder(this, typeof(TContract));
        }

        public void BindInstance<TContract>(TContract instance)
        {
            _contracts[typeof(TContract)] = () => instance;
        }

        public TContract Resolve<TContract>()
        {
            return (TContract)Resolve(typeof(TContract));
        }

        private object Resolve(Type contract)
        {
            Func<object> provider;
            if (!_contracts.TryGetValue(contract, out provider))
            {
                // Zenject reports a failed resolve with ZenjectException, not
                // InvalidOperationException.
                throw new InvalidOperationException("Unable to resolve type '" + contract.FullName + "': it is not bound");
            }
            return provider();
        }

        private object Single(Type concrete)
        {
            object instance;
            if (!_singles.TryGetValue(concrete, out instance))
            {
                instance = Instantiate(concrete);
                _singles[concrete] = instance;
            }
            return instance;
        }

        private object Instantiate(Type concrete)
        {
            ConstructorInfo[] constructors = concrete.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ConstructorInfo constructor = constructors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute)))
                ?? (constructors.Length == 1 ? constructors[0] : null);
            if (constructor == null)
            {
                throw new InvalidOperationException("Unable to construct '" + concrete.FullName + "': mark one constructor [Inject]");
            }
            object[] arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        public class ContractBinder
        {
            private readonly DiContainer _container;
            private readonly Type _contract;
            private Type _concrete;

            internal ContractBinder(DiContainer container, Type contract)
            {
                _container = container;
                _contract = contract;
                _concrete = contract;
            }

            public ContractBinder To<TConcrete>()
            {
                _concrete = typeof(TConcrete);
                return this;
            }

            public void AsSingle()
            {
                Type concrete = _concrete;
                _container._contracts[_contract] = () => _container.Single(concrete);
            }

            public void FromInstance(object instance)
            {
                _container._contracts[_contract] = () => instance;
            }
        }
    }
}
