using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using This;
using This.Commands;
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
            Assert.Same(events.GetEvent<NumberEvent>(), events.GetEvent<NumberEvent>());

            events.GetEvent<NumberEvent>().Publish(1);
            token.Dispose();
            events.GetEvent<NumberEvent>().Publish(2);

            Assert.Equal(new[] { 1 }, received);
            Assert.False(events.GetEvent<NumberEvent>().Contains(token));
        }

        [Fact]
        public void SubscriptionsKeepTheirLambdaAliveUnlessToldNotTo()
        {
            var numberEvent = new EventAggregator().GetEvent<NumberEvent>();
            var kept = new int[1];
            var weak = new int[1];
            Subscribe(numberEvent, kept, true);
            Subscribe(numberEvent, weak, false);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            numberEvent.Publish(5);

            Assert.Equal(5, kept[0]);
            Assert.Equal(0, weak[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Subscribe(NumberEvent numberEvent, int[] target, bool keepAlive)
        {
            numberEvent.Subscribe(n => target[0] = n, ThreadOption.PublisherThread, keepAlive);
        }

        private class QueueContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Add(() => d(state));
        }

        [Fact]
        public void ThreadOptionsChooseWhereSubscribersRun()
        {
            var previous = SynchronizationContext.Current;
            var context = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(null);
            var plain = new EventAggregator().GetEvent<NumberEvent>();
            SynchronizationContext.SetSynchronizationContext(context);
            var numberEvent = new EventAggregator().GetEvent<NumberEvent>();
            SynchronizationContext.SetSynchronizationContext(previous);

            var refused = Assert.Throws<InvalidOperationException>(() => plain.Subscribe(n => { }, ThreadOption.UIThread, true));
            Assert.Contains("not constructed on UI thread", refused.Message);
            Assert.Throws<ArgumentException>(() => new EventSubscription<int>(new DelegateReference(new Action<string>(s => { }), true), ThreadOption.PublisherThread, null));
            int onUi = 0;
            var background = new TaskCompletionSource<int>();
            numberEvent.Subscribe(n => onUi = n, ThreadOption.UIThread, true);
            numberEvent.Subscribe(n => background.SetResult(Environment.CurrentManagedThreadId), ThreadOption.BackgroundThread, true);

            numberEvent.Publish(3);

            Assert.Equal(0, onUi);
            context.Posted.Single()();
            Assert.Equal(3, onUi);
            Assert.True(background.Task.Wait(5000));
            Assert.NotEqual(Environment.CurrentManagedThreadId, background.Task.Result);
        }

        private class DictionaryLocator : ServiceLocatorBase
        {
            public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => Services.Values.Where(serviceType.IsInstanceOfType);
            protected override object DoGetInstance(Type serviceType, string key) => Services[serviceType];
            protected override object DoTryGetInstance(Type serviceType, string key) => Services.GetValueOrDefault(serviceType);
        }

        [Fact]
        public void ServiceLocatorResolvesAndWrapsFailures()
        {
            var locator = new DictionaryLocator();
            locator.Services[typeof(string)] = "service";
            ServiceLocator.SetLocatorProvider(() => locator);
            IServiceLocator services = ServiceLocator.Current;

            Assert.Equal("service", services.GetInstance<string>());
            Assert.Equal(new[] { "service" }, services.GetAllInstances<string>());
            Assert.Null(services.TryGetInstance<Uri>());
            var failure = Assert.Throws<ActivationException>(() => services.GetInstance<Uri>("key"));
            Assert.IsType<KeyNotFoundException>(failure.InnerException);
            Assert.Contains("System.Uri", failure.Message);
        }

        [Fact]
        public void UseCaseTreeFindsChildrenByKey()
        {
            var child = new UseCase("child");
            var typed = new UseCase<Person>((UseCaseScope)null);
            var root = new UseCase("root", child, typed);

            Assert.Same(child, root["child"]);
            Assert.Same(root, child.Parent);
            Assert.Same(typed, root.Get<Person>());
            Assert.Single(typed.Parts);
            Assert.Null(root.TryGet("missing"));
            var missing = Assert.Throws<IndexOutOfRangeException>(() => root.Get("missing"));
            Assert.Equal("Specified use case with key 'missing' does not exist in 'root' collection.", missing.Message);
            Assert.Throws<ArgumentException>(() => root.Add(new UseCase("child")));
            Assert.Throws<ArgumentException>(() => new UseCase("other").Add(child));
        }

        [Fact]
        public void DelegateCommandRunsItsDelegates()
        {
            object received = null;
            bool allowed = false;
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
            Assert.Throws<ArgumentNullException>(() => new DelegateCommand((Action)null));
        }

        [Fact]
        public void NotificationObjectNamesTheChangedProperty()
        {
            var person = new Person();
            var names = new List<string>();
            person.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            person.Name = "a";
            Assert.Equal(new[] { "Name" }, names);
        }

        [Fact]
        public void CollectionAndGuardRules()
        {
            var list = new ObservableCollection<int> { 1 };
            list.AddRange(new[] { 2, 3 });
            list.AddRange(null);
            Assert.Equal(new[] { 1, 2, 3 }, list);
            Assert.Equal("\t\t", string.Concat(2.CollectResult(i => "\t")));
            Assert.Empty(0.CollectResult(i => i));

            var failure = Assert.Throws<ArgumentNullException>(() => ((object)null).ThrowArgumentNullException());
            Assert.Contains(nameof(CollectionAndGuardRules), failure.Message);
        }
    }
}
