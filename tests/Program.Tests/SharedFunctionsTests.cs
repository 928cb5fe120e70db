using System.Threading.Tasks;
using SharedFunctions.Utils;
using Xunit;

namespace Program.Tests
{
    public class SharedFunctionsTests
    {
        [Fact]
        public async Task SemaphoreLockerRunsOneSectionAtATime()
        {
            var locker = new SemaphoreLocker();
            int inside = 0, most = 0;
            async Task Section()
            {
                most = System.Math.Max(most, ++inside);
                await Task.Delay(20);
                inside--;
            }
            await Task.WhenAll(locker.LockAsync(Section), locker.LockAsync(Section), locker.LockAsync(Section));
            Assert.Equal(1, most);
        }
    }
}
