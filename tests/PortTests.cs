/*
 * xUnit tests that drive two FTSPCControl components on the two ends of a COM1–COM2 null-modem
 * pair. PairFixture gives each test fresh components, records the last line error b reports, and
 * closes both afterwards. Its helpers click away the modal notice each Open shows, poll while
 * pumping messages so handler calls can run, and check the Win32 code of each expected
 * FTSPCException. JobTests check that data, settings and line states travel between the ends;
 * RuleTests check which calls fail and with which code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SelroLix.SPC;
using Xunit;

/// <summary>
/// Two components on the two ends of the stand-in's null-modem pair COM1=COM2.
/// </summary>
public abstract class PairFixture : IDisposable
{
    /// <summary>
    /// a keeps the component's default PortName; only b's is set here.
    /// </summary>
    protected readonly FTSPCControl a = new FTSPCControl();
    protected readonly FTSPCControl b = new FTSPCControl { PortName = "COM2" };
    /// <summary>
    /// Nullable, so null means no error has been seen since the last reset.
    /// </summary>
    protected FTSPCCommErrors? errorAtB;

    protected PairFixture()
    {
        // Subscribed in the constructor so errors are recorded from b's first Open on.
        b.OnError += (s, e) => errorAtB = e;
    }

    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test starts
    /// from closed components with default settings.
    /// </summary>
    public void Dispose()
    {
        a.Close();
        b.Close();
    }

    /// <summary>
    /// Runs open while a WinForms timer clicks OK on each Demo notice; returns the clicks.
    /// </summary>
    protected static int ClickingDemo(Action open)
    {
        int clicks = 0;
        // A WinForms timer ticks only while a message loop runs on this thread; the modal loop of
        // each notice supplies one during open().
        using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            timer.Tick += (s, e) =>
            {
                // ToArray takes a snapshot because clicking OK closes a form and changes
                // OpenForms. The type is matched by name because Demo is internal, and the None
                // check skips a notice that was clicked but has not yet closed.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().Name == "Demo" && f.DialogResult == DialogResult.None)
                    {
                        clicks++;
                        ((Button)f.AcceptButton).PerformClick();
                    }
            };
            timer.Start();
            open();
        }
        return clicks;
    }

    protected static void Open(params FTSPCControl[] ports)
    {
        foreach (var port in ports)
            Assert.Equal(1, ClickingDemo(port.Open));
    }

    protected static bool WaitFor(Func<bool> condition, int ms = 3000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > ms)
                return false;
            // DoEvents lets queued messages, including calls marshalled to a form's thread, run
            // while the condition is polled every 10 ms; the false result after ms lets the caller
            // assert.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    protected static byte[] Read(FTSPCControl port, int count)
    {
        var buffer = new byte[count];
        // Trims to the count ReadArray returns; e.g. count 10 with 5 bytes read yields those 5.
        return buffer.Take((int)port.ReadArray(ref buffer, (uint)count)).ToArray();
    }

    protected static byte[] Bytes(string text)
    {
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// A byte written by a reaches b with the given line error.
    /// </summary>
    protected void AssertLineError(FTSPCCommErrors expected)
    {
        // Cleared first so an error from an earlier byte cannot satisfy the wait.
        errorAtB = null;
        a.WriteArray(Bytes("x"));
        Assert.True(WaitFor(() => errorAtB == expected));
    }

    /// <summary>
    /// Once b's queue is emptied, a byte written by a reaches b with no line error.
    /// </summary>
    protected void AssertCleanLine()
    {
        // Drains up to 4096 leftover bytes so the next read sees only the new byte.
        Read(b, 4096);
        errorAtB = null;
        a.WriteArray(Bytes("y"));
        Assert.Equal(Bytes("y"), Read(b, 10));
        // Gives a late OnError time to arrive before asserting that none came.
        Thread.Sleep(200);
        Assert.Null(errorAtB);
    }

    protected static FTSPCException Fails(int code, Action action)
    {
        var e = Assert.Throws<FTSPCException>(action);
        Assert.Equal(code, e.ErrorCode);
        return e;
    }
}

public class JobTests : PairFixture
{
    [Fact]
    public void OpenAndCloseApplyTheCachedSettings()
    {
        // Set while closed and only on a, so b, still without parity, sees a parity error.
        a.Parity = FTSPCParity.ftspcParityEven;
        Open(a, b);
        Assert.True(a.IsOpened);
        AssertLineError(FTSPCCommErrors.ftspcErrorParity);

        var watch = Stopwatch.StartNew();
        a.Close();
        // Close is expected to return within a second.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
        Assert.False(a.IsOpened);
        a.Parity = FTSPCParity.ftspcParityNone;
        Open(a);
        Assert.True(a.IsOpened);
        AssertCleanLine();
    }

    [Fact]
    public void AutoOpenOpensAtEndInit()
    {
        a.BeginInit();
        a.AutoOpen = true;
        Assert.False(a.IsOpened);
        Assert.Equal(1, ClickingDemo(a.EndInit));
        Assert.True(a.IsOpened);
    }

    [Fact]
    public void WrittenBytesAreReadAtTheOtherEnd()
    {
        Open(a, b);
        Assert.Equal(5u, a.WriteArray(Bytes("hello")));
        Assert.Equal(Bytes("hello"), Read(b, 10));

        IntPtr buffer = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.Copy(Bytes("ping"), 0, buffer, 4);
            Assert.Equal(4u, b.Write(buffer, 4));
            Marshal.Copy(new byte[4], 0, buffer, 4);
            Assert.Equal(4u, a.Read(buffer, 4));
            var got = new byte[4];
            Marshal.Copy(buffer, got, 0, 4);
            Assert.Equal(Bytes("ping"), got);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        // With a 3000 ms total read timeout the read waits for the writer, which sends 300 ms
        // later, so the elapsed time falls between 250 and 2500 ms.
        b.ReadTotalTimeoutConstant = 3000;
        var writer = new Thread(() => { Thread.Sleep(300); a.WriteArray(Bytes("late")); });
        writer.Start();
        var watch = Stopwatch.StartNew();
        Assert.Equal(Bytes("late"), Read(b, 4));
        Assert.InRange(watch.ElapsedMilliseconds, 250, 2500);
        writer.Join();
    }

    [Fact]
    public void OverlappedWritesAndReads()
    {
        Open(a, b);
        // ov stays referenced by this local for the whole test and is reused for the second write.
        var ov = new FTSPCOverlapped();
        a.WriteArrayOverlapped(ov, Bytes("abc"), 3);
        var got = new byte[3];
        b.ReadArrayOverlapped(new FTSPCOverlapped(), ref got, 3);
        Assert.Equal(Bytes("abc"), got);

        IntPtr buffer = Marshal.AllocHGlobal(2);
        try
        {
            Marshal.Copy(Bytes("xy"), 0, buffer, 2);
            b.WriteOverlapped(ov, buffer, 2);
            Marshal.Copy(new byte[2], 0, buffer, 2);
            a.ReadOverlapped(new FTSPCOverlapped(), buffer, 2);
            Marshal.Copy(buffer, got, 0, 2);
            Assert.Equal(Bytes("xy"), got.Take(2));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void OnReceiveWaitsForRxThreshold()
    {
        uint received = 0;
        b.OnReceive += (s, count) => received = count;
        b.RxThreshold = 5;
        Open(a, b);
        a.WriteArray(Bytes("abc"));
        Assert.True(WaitFor(() => b.InQUsedBytes == 3));
        Thread.Sleep(200);
        // 3 bytes are below the threshold of 5, so no OnReceive is raised yet; after 3 more, the
        // handler gets the queue total 6, not the 3 new bytes.
        Assert.Equal(0u, received);
        a.WriteArray(Bytes("def"));
        Assert.True(WaitFor(() => received == 6));
        Assert.Equal(6u, b.InQUsedBytes);

        // A byte with a parity error leaves the last count at 6; reading all 7 empties it.
        a.Parity = FTSPCParity.ftspcParityEven;
        AssertLineError(FTSPCCommErrors.ftspcErrorParity);
        Assert.Equal(7, Read(b, 10).Length);
        Assert.Equal(0u, b.InQUsedBytes);
    }

    [Fact]
    public void TransmitEventCharBreakAndOverrunEvents()
    {
        bool transmitted = false, eventChar = false, broken = false;
        a.OnTransmit += s => transmitted = true;
        b.OnEventChar += s => eventChar = true;
        b.OnBreak += s => broken = true;
        b.EventChar = (byte)'!';
        Open(a, b);

        a.WriteArray(Bytes("no event"));
        Assert.True(WaitFor(() => transmitted));
        Thread.Sleep(200);
        Assert.False(eventChar);
        a.WriteArray(Bytes("event!"));
        Assert.True(WaitFor(() => eventChar));

        a.SetBreak(true);
        Assert.True(WaitFor(() => broken));
        a.SetBreak(false);

        // b never reads, so 5000 bytes are expected to overflow its input and raise an overrun.
        a.WriteArray(new byte[5000]);
        Assert.True(WaitFor(() => errorAtB == FTSPCCommErrors.ftspcErrorOverrun));
    }

    [Fact]
    public void LinesFollowTheOtherEnd()
    {
        // The counters use Interlocked because the handlers may run off the test thread.
        int dsr = 0, dcd = 0, ring = 0, cts = 0;
        b.OnDsr += s => Interlocked.Increment(ref dsr);
        b.OnDcd += s => Interlocked.Increment(ref dcd);
        b.OnRing += s => Interlocked.Increment(ref ring);
        b.OnCts += s => Interlocked.Increment(ref cts);
        Open(b);
        Assert.False(b.Dsr || b.Dcd || b.Ring || b.Cts);
        Open(a);
        Assert.True(a.Dtr && a.Rts);
        // In the pair, a's DTR drives b's DSR, DCD and RING, and a's RTS drives b's CTS; the steps
        // below switch one line at a time.
        Assert.True(b.Dsr && b.Dcd && b.Ring && b.Cts);
        Assert.True(WaitFor(() => dsr == 1 && dcd == 1 && ring == 1 && cts == 1));

        a.Dtr = false;
        Assert.False(a.Dtr);
        Assert.False(b.Dsr || b.Dcd || b.Ring);
        Assert.True(b.Cts);
        Assert.True(WaitFor(() => dsr == 2 && dcd == 2 && ring == 2));
        a.Rts = false;
        Assert.False(a.Rts);
        Assert.False(b.Cts);
        Assert.True(WaitFor(() => cts == 2));
        a.Dtr = true;
        Assert.True(b.Dsr);
    }

    [Fact]
    public void LineSettingsWhileOpenReachThePort()
    {
        Open(a, b);
        Action[] mismatches =
        {
            () => a.BaudRate = 9600,
            () => a.DataBits = FTSPCDataBits.ftspcDataBits7,
            () => a.StopBits = FTSPCStopBits.ftspcStopBitsTwo,
            () => a.Parity = FTSPCParity.ftspcParityOdd,
        };
        foreach (var mismatch in mismatches)
        {
            mismatch();
            // Index 3, the parity change, gives a parity error; the rate, data-bit and stop-bit
            // mismatches give framing errors.
            AssertLineError(mismatch == mismatches[3] ? FTSPCCommErrors.ftspcErrorParity : FTSPCCommErrors.ftspcErrorFrame);
            a.BaudRate = 19200;
            a.DataBits = FTSPCDataBits.ftspcDataBits8;
            a.StopBits = FTSPCStopBits.ftspcStopBitsOne;
            a.Parity = FTSPCParity.ftspcParityNone;
        }
        AssertCleanLine();
    }

    [Fact]
    public void FlowControlCharsAndDiscardNullWhileOpenReachThePort()
    {
        bool eventChar = false;
        b.OnEventChar += s => eventChar = true;
        Open(a, b);
        // a's DTR is off here, yet after the flow-control change b.Dsr is expected to be on.
        a.Dtr = false;
        a.FlowControl = FTSPCFlowControl.ftspcFlowRtsCts;
        Assert.Equal(FTSPCFlowControl.ftspcFlowRtsCts, a.FlowControl);
        Assert.True(b.Dsr);

        b.EventChar = (byte)'#';
        b.DiscardNull = true;
        // With DiscardNull on, b keeps only "#z", and the '#' also fires OnEventChar.
        a.WriteArray(new byte[] { 0, (byte)'#', 0, (byte)'z' });
        Assert.True(WaitFor(() => eventChar));
        Assert.Equal(Bytes("#z"), Read(b, 10));
        b.DiscardNull = false;
        a.WriteArray(new byte[] { 0 });
        Assert.Equal(new byte[] { 0 }, Read(b, 10));
    }

    [Fact]
    public void SettingsFromStringWhileClosed()
    {
        a.FlowControl = FTSPCFlowControl.ftspcFlowRtsCts;
        // A four-part mode string sets rate, parity, data and stop bits and leaves FlowControl as
        // it was; a fifth part x or p selects XonXoff or CtsDsr.
        a.SetSettingsFromString("9600,e,7,2");
        Assert.Equal(9600u, a.BaudRate);
        Assert.Equal(FTSPCParity.ftspcParityEven, a.Parity);
        Assert.Equal(FTSPCDataBits.ftspcDataBits7, a.DataBits);
        Assert.Equal(FTSPCStopBits.ftspcStopBitsTwo, a.StopBits);
        Assert.Equal(FTSPCFlowControl.ftspcFlowRtsCts, a.FlowControl);
        a.SetSettingsFromString("4800,n,8,1,x");
        Assert.Equal(FTSPCFlowControl.ftspcFlowXonXoff, a.FlowControl);
        a.SetSettingsFromString("4800,n,8,1,p");
        Assert.Equal(FTSPCFlowControl.ftspcFlowCtsDsr, a.FlowControl);
        Assert.Equal(4800u, a.BaudRate);
    }

    [Fact]
    public void SettingsFromStringWhileOpen()
    {
        Open(a, b);
        a.SetSettingsFromString("9600,e,7,2");
        AssertLineError(FTSPCCommErrors.ftspcErrorFrame);
        // b takes the same line settings, plus flow control, so the line is clean again.
        b.SetSettingsFromString("9600,e,7,2,p");
        AssertCleanLine();
    }

    [Fact]
    public void EnumeratesAndDescribesPorts()
    {
        Assert.Equal(4, a.EnumSerialPorts());
        Assert.Equal(new[] { "COM1", "COM2", "COM3", "COM4" },
            Enumerable.Range(0, 4).Select(i => a.GetSerialPort((ushort)i)));
        Assert.Equal("Null-modem COM3 (cable to COM4)", a.GetSerialPortDescription(2));
    }

    [Fact]
    public void PurgeFlushAndCancel()
    {
        Open(a, b);
        a.WriteArray(Bytes("stale"));
        a.Flush();
        // Flush waits for a's bytes to be sent; clearing only b's receive queue then leaves
        // nothing to read.
        b.PurgeQueue(FTSPCPurgeFlags.ftspcPurgeClear, FTSPCPurgeFlags.ftspcPurgeNone);
        Assert.Empty(Read(b, 10));

        b.ReadTotalTimeoutConstant = 10000;
        // CancelIO from another thread is expected to end the 10 s read after about 300 ms with no
        // bytes.
        var canceller = new Thread(() => { Thread.Sleep(300); b.CancelIO(); });
        canceller.Start();
        var watch = Stopwatch.StartNew();
        Assert.Empty(Read(b, 4));
        Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
        canceller.Join();
    }
}

public class RuleTests : PairFixture
{
    [Fact]
    public void OpenFailsOnUnknownOrOpenPorts()
    {
        a.PortName = "COM9";
        // The notice still appears before the open of COM9 fails with code 6.
        Assert.Equal(1, ClickingDemo(() => Fails(6, a.Open)));
        Assert.False(a.IsOpened);

        a.PortName = "COM1";
        Open(a);
        // Renaming an open port fails with 5 and keeps the old name; a second Open also fails with
        // 5 and leaves the port open.
        Fails(5, () => a.PortName = "COM3");
        Assert.Equal("COM1", a.PortName);
        Assert.Equal(1, ClickingDemo(() => Fails(5, a.Open)));
        Assert.True(a.IsOpened);
    }

    [Fact]
    public void CallsOnAClosedPortFailWithInvalidHandle()
    {
        var buffer = new byte[4];
        Action[] calls =
        {
            () => a.WriteArray(buffer),
            () => a.ReadArray(ref buffer),
            () => a.PurgeQueue(FTSPCPurgeFlags.ftspcPurgeClear, FTSPCPurgeFlags.ftspcPurgeClear),
            a.Flush,
            a.CancelIO,
            () => a.SetBreak(true),
            () => a.WriteArrayOverlapped(new FTSPCOverlapped(), buffer, 4),
            () => a.ReadArrayOverlapped(new FTSPCOverlapped(), ref buffer),
        };
        foreach (var call in calls)
            Fails(6, call);
    }

    [Fact]
    public void ReadArrayRefusesAShortBuffer()
    {
        Open(a);
        var buffer = new byte[2];
        // Asking for 3 bytes into a 2-byte array fails with 24.
        Fails(24, () => a.ReadArray(ref buffer, 3));
    }

    [Fact]
    public void XonCharEqualToXoffCharIsRefused()
    {
        // 0x13 equals the default XoffChar, so 87 is raised and XonChar keeps 0x11; the same rule
        // holds while the port is open.
        Fails(87, () => a.XonChar = 0x13);
        Assert.Equal(0x11, a.XonChar);
        Open(a);
        Fails(87, () => a.XoffChar = 0x11);
        Assert.Equal(0x13, a.XoffChar);
    }

    [Fact]
    public void ABadModeStringIsRefused()
    {
        // A refused string changes nothing: BaudRate stays at the 19200 default.
        Fails(87, () => a.SetSettingsFromString("fast"));
        Assert.Equal(19200u, a.BaudRate);
        Open(a);
        Fails(87, () => a.SetSettingsFromString("9600,q,8,1"));
    }

    [Fact]
    public void LineHandlersAttachedAfterOpenFire()
    {
        // Handlers added after Open are still expected to be called.
        Open(a, b);
        int cts = 0, dsr = 0;
        b.OnCts += s => Interlocked.Increment(ref cts);
        b.OnDsr += s => Interlocked.Increment(ref dsr);
        a.Rts = false;
        a.Dtr = false;
        Assert.True(WaitFor(() => cts > 0 && dsr > 0));
    }

    private class Receiver : Form
    {
        public bool? OffThread { get; private set; }

        public void Received(object sender, uint count)
        {
            // InvokeRequired is false only on the thread that created the form's handle.
            OffThread = InvokeRequired;
        }
    }

    [Fact]
    public void AFormsHandlerRunsOnItsThreadBesideAnotherSubscriber()
    {
        using (var form = new Receiver())
        {
            // Reading Handle creates the window, which InvokeRequired needs in order to give a
            // meaningful answer.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            b.OnReceive += form.Received;
            b.OnReceive += (s, count) => { };
            Open(a, b);
            a.WriteArray(Bytes("x"));
            Assert.True(WaitFor(() => form.OffThread.HasValue));
            // The form's handler is expected to run on the form's own thread even with a plain
            // lambda subscribed beside it.
            Assert.False(form.OffThread);
        }
    }
}
