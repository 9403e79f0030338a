using System;
using Brarovo.Front.Api.CourierTimeReturn.Common;
using Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC;
using Xunit;

namespace Brarovo.Tests
{
    public class CourierTimeReturnTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MemoizeComputesOncePerKey(bool threadSafe)
        {
            var calls = 0;
            Func<int, int> square = x => { calls++; return x * x; };
            var memo = square.Memoize(threadSafe);
            Assert.Equal(new[] { 4, 4, 9 }, new[] { memo(2), memo(2), memo(3) });
            Assert.Equal(2, calls);
        }

        public interface IClock { }
        public class Clock : IClock { }
        public class Route { public string Name; }
        public class Courier
        {
            public Courier(IClock clock) { Clock = clock; }
            public IClock Clock { get; }
        }

        [Fact]
        public void ContainerResolvesRegisteredTypes()
        {
            var container = ContainerService.Instance;
            container.Register<IClock, Clock>();
            container.Register<Courier>();
            container.Register(() => new Route { Name = "A" });
            Assert.IsType<Clock>(container.Resolve<Courier>().Clock);
            Assert.Equal("A", container.Resolve<Route>().Name);
        }
    }
}
