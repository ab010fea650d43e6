/*
 * Implements IContainer over a Zenject DiContainer it creates itself, and records in _bindTypes
 * the concrete type of every singleton binding; instance bindings are not recorded.
 */
using System;
using System.Collections.Generic;
using Zenject;

namespace Tornelia.Stone
{
    class ZenjectContainer : IContainer
    {
        readonly DiContainer _container;
        readonly List<Type> _bindTypes = new List<Type>();

        public ZenjectContainer()
        {
            _container = new DiContainer();
        }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        public void BindToAsSignle<TBind, TTo>() where TTo : TBind
        {
            // AsSingle makes every resolve of TBind return one shared TTo instance.
            _container.Bind<TBind>().To<TTo>().AsSingle();
            _bindTypes.Add(typeof(TTo));
        }

        public void BindAsSingle<T>()
        {
            _container.Bind<T>().AsSingle();
            _bindTypes.Add(typeof(T));
        }

        public void BindInstance<T>(T instance)
        {
            _container.BindInstance(instance);
        }

        public void BindToInstance<TBind, TTo>(TTo instance) where TTo : TBind
        {
            _container.Bind<TBind>().To<TTo>().FromInstance(instance);
        }

        public IEnumerable<Type> GetAllBindTypes()
        {
            // Returns the live list rather than a copy, so it grows with later bindings and
            // repeats any type that was bound twice.
            return _bindTypes;
        }
    }
}
