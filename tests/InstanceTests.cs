using System;
using System.IO;
using Xunit;

namespace Belrovel.HomeAutomation.X10.Tests
{
    public class InstanceTests
    {
        [Fact]
        public void InstanceRejectsAnEmptyPortNameAndAPortThatCannotBeOpened()
        {
            Assert.Throws<ArgumentNullException>(() => CM11A.Instance(""));
            Assert.Throws<IOException>(() => CM11A.Instance("/dev/ttyNONE"));
            Assert.Throws<ArgumentNullException>(() => CM17A.Instance(""));
            Assert.Throws<IOException>(() => CM17A.Instance("/dev/ttyNONE"));
        }
    }
}
