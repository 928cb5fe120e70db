/*
 * Unit tests for the This library that need no UI, covering event publishing, a Ninject-backed
 * service locator, use case trees, delegate commands and collection and guard extensions. Every
 * test builds its own objects, except the locator test, which sets the process-wide locator
 * provider that any later reader of ServiceLocator.Current will see.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DrameDor.Services;
using Ninject;
using This;
using This.Commands;
using This.Data;
using This.Events;
using This.Internal;
using This.Modularity;
using This.ServiceLocation;
using This.ViewModels;
using Xunit;

namespace Program.Tests
{
    public class ThisTests
    {
        public class NumberEvent : PubSubEvent<int> { }

        /// <summary>
        /// Used only as the type argument of a typed use case; its setter goes through SetProperty
        /// with the backing field and a property expression.
        /// </summary>
        private class Person : NotificationObject
        {
            private string name;
            public string Name { get => name; set => SetProperty(value, out name, () => Name); }
        }

        [Fact]
        public void EventReachesSubscribersUntilTheirTokenIsDisposed()
        {
            var events = new EventAggregator();
            var received = new List<int>();
            SubscriptionToken token = events.GetEvent<NumberEvent>().Subscribe(received.Add);
            // The aggregator returns one event instance per type, so each fresh GetEvent call
            // below reaches the same subscriber list.
            Assert.Same(events.GetEvent<NumberEvent>(), events.GetEvent<NumberEvent>());

            events.GetEvent<NumberEvent>().Publish(1);
            // Disposing the token before the second publish leaves 1 as the only value received.
            token.Dispose();
            events.GetEvent<NumberEvent>().Publish(2);

            Assert.Equal(new[] { 1 }, received);
        }

        [Fact]
        public void ServiceLocatorResolvesAndWrapsFailures()
        {
            var kernel = new StandardKernel();
            kernel.Bind<IEventAggregator>().To<EventAggregator>().InSingletonScope();
            var container = new ServiceLocatorAdapter(kernel);
            // This sets a global provider, so it stays in place after this test ends.
            ServiceLocator.SetLocatorProvider(() => container);
            IServiceLocator services = ServiceLocator.Current;

            var events = services.GetInstance<IEventAggregator>();
            // Singleton scope makes GetAllInstances yield the very instance GetInstance returned.
            Assert.Same(events, services.GetAllInstances<IEventAggregator>().Single());
            Assert.Null(services.TryGetInstance<IDisposable>());
            // IDisposable is unbound: TryGetInstance gives null, but a keyed GetInstance throws
            // This's ActivationException wrapping Ninject's, with the requested type's full name
            // in its message.
            var failure = Assert.Throws<This.ServiceLocation.ActivationException>(() => services.GetInstance<IDisposable>("key"));
            Assert.IsType<Ninject.ActivationException>(failure.InnerException);
            Assert.Contains("System.IDisposable", failure.Message);
        }

        [Fact]
        public void UseCaseTreeFindsChildrenByKey()
        {
            var child = new UseCase("child");
            // The null is cast so the constructor taking a UseCaseScope is chosen; the resulting
            // use case has exactly one part.
            var typed = new UseCase<Person>((UseCaseScope)null);
            var root = new UseCase("root", child, typed);

            Assert.Same(child, root["child"]);
            Assert.Same(root, child.Parent);
            Assert.Same(typed, root.Get<Person>());
            Assert.Single(typed.Parts);
            Assert.Null(root.TryGet("missing"));
            var missing = Assert.Throws<IndexOutOfRangeException>(() => root.Get("missing"));
            Assert.Equal("Specified use case with key 'missing' does not exist in 'root' collection.", missing.Message);
            // A second child keyed "child" is rejected, and so is adopting a child that already
            // has a parent.
            Assert.Throws<ArgumentException>(() => root.Add(new UseCase("child")));
            Assert.Throws<ArgumentException>(() => new UseCase("other").Add(child));
        }

        [Fact]
        public void DelegateCommandRunsItsDelegates()
        {
            object received = null;
            bool allowed = false;
            // The predicate reads the captured flag on each call, so flipping it changes
            // CanExecute without rebuilding the command.
            var command = new DelegateCommand(p => received = p, p => allowed);
            Assert.False(command.CanExecute(null));
            allowed = true;
            Assert.True(command.CanExecute(null));
            command.Execute("x");
            Assert.Equal("x", received);

            int runs = 0;
            var noArgs = new DelegateCommand(() => runs++);
            Assert.True(noArgs.CanExecute(null));
            noArgs.Execute(null);
            Assert.Equal(1, runs);
            // The cast selects the parameterless-action overload, which refuses a null delegate.
            Assert.Throws<ArgumentNullException>(() => new DelegateCommand((Action)null));
        }

        [Fact]
        public void CollectionAndGuardRules()
        {
            var list = new ObservableCollection<int> { 1 };
            list.AddRange(new[] { 2, 3 });
            // A null range is ignored rather than throwing.
            list.AddRange(null);
            Assert.Equal(new[] { 1, 2, 3 }, list);
            // CollectResult runs the selector once per count: 2 yields two tabs, 0 yields nothing.
            Assert.Equal("\t\t", string.Concat(2.CollectResult(i => "\t")));
            Assert.Empty(0.CollectResult(i => i));

            var failure = Assert.Throws<ArgumentNullException>(() => ((object)null).ThrowArgumentNullException());
            // The exception message carries the calling method's name.
            Assert.Contains(nameof(CollectionAndGuardRules), failure.Message);
        }

        [Fact]
        public void TransformedCollectionFollowsItsSourceOnceAfterARefresh()
        {
            var source = new ObservableCollection<int> { 1 };
            var view = new TransformedCollection<int, string>(source, i => i.ToString());
            view.RefreshSource();
            source.Add(2);
            // After RefreshSource, adding 2 to the source shows up as "2" in the view.
            Assert.Equal(new[] { "1", "2" }, view);
        }

        [Fact]
        public void TypeIteratorsTakeItemsOfABaseType()
        {
            var items = new object[] { new List<int> { 1, 2 }, "x" };
            // Items of the base type are projected and others pass through: the two-item list
            // becomes 2, the string stays "x".
            Assert.Equal(new object[] { 2, "x" }, items.SelectIf<IEnumerable<int>, int>(l => l.Count()).ToArray());
            // Only base-type items face the predicate: the list's count of 2 fails it, while "x"
            // is kept.
            Assert.Equal(new object[] { "x" }, items.WhereIf<IEnumerable<int>>(l => l.Count() > 5).ToArray());
            Assert.Equal(new object[] { 2, "x" }, items.SelectIf<IEnumerable<int>>(l => l.Any(), l => l.Count()).ToArray());
        }

        [Fact]
        public void CompositeCollectionFollowsAClearedSource()
        {
            var first = new ObservableCollection<int> { 1, 2 };
            var composite = new CompositeCollection<int>(first, new HashSet<int> { 3 });
            first.Clear();
            first.Add(4);
            // Clearing and refilling the first source is followed, and its items come before the
            // set's.
            Assert.Equal(new[] { 4, 3 }, composite);
        }
    }
}
