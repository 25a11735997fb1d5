/*
 * Checks, against the vapp process shared through the "vapp" collection, two things: constructing
 * a DLLInterface reads the spectrum bounds, and MessageHelper finds the application window by its
 * title and delivers string, byte and plain messages that vapp echoes on its console.
 */
using System;
using System.Text;
using PririRo;
using Xunit;

namespace Interfacing.Tests
{
    [Collection("vapp")]
    public class ConnectionTests
    {
        readonly VappFixture vapp;

        public ConnectionTests(VappFixture vapp)
        {
            this.vapp = vapp;
        }

        [Fact]
        public void ConnectingReadsTheSpectrumBounds()
        {
            DLLInterface device = new DLLInterface();
            Assert.Equal(380, device.SPECTRA_START_NM);
            Assert.Equal(780, device.SPECTRA_TOP_NM);
        }

        [Fact]
        public void MessageHelperMessagesArrive()
        {
            MessageHelper helper = new MessageHelper();
            // The id must be non-zero because it is cast to the IntPtr handle that every send
            // below uses.
            int window = helper.getWindowId(null, "Light Inspector");
            Assert.NotEqual(0, window);
            Assert.True(helper.bringAppToFront(window));

            IntPtr hWnd = (IntPtr)window;
            IntPtr wParam = (IntPtr)MessageHelper.VISO_WM_MY_MSG;
            // The text holds ü, ß and °, so the printed line shows that non-ASCII characters
            // arrive unchanged; each send is expected to return 1.
            Assert.Equal(1, helper.sendWindowsStringMessage(hWnd, wParam, "Grüße, 24 °C"));
            Assert.True(vapp.Prints("text Grüße, 24 °C"));
            Assert.Equal(1, helper.sendWindowsDataMessage(hWnd, wParam, new byte[] { 0, 1, 254, 255 }));
            Assert.True(vapp.Prints("bytes 00-01-FE-FF"));

            // The window answers VISO_WM_MY_MSG_VREP with 1 and a bare WM_USER with 0, so it tells
            // the two ids apart.
            Assert.Equal(1, helper.sendWindowsMessage(hWnd, MessageHelper.VISO_WM_MY_MSG_VREP, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(0, helper.sendWindowsMessage(hWnd, MessageHelper.WM_USER, IntPtr.Zero, IntPtr.Zero));
        }
    }
}
