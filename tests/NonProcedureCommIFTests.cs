/*
 * xUnit tests that start a Python stub unit for each test, take the port name it prints first, and
 * drive NonProcedureCommIF against it over the serial link. The helpers fix a 1000 ms send
 * timeout, CR as the end character, and a shared buffer and cancel event; Dispose closes the port
 * and kills the stub after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WingSALD_II.LinkDeviceInterface;
using WingSALD_II.NonProcedureComm;
using Xunit;

/** stubs/julabo_me.py の恒温槽を相手に NonProcedureCommIF を試す */
public class NonProcedureCommIFTests : IDisposable
{
    private readonly Process _Unit;
    private readonly string _Port;
    private readonly NonProcedureCommIF _Comm = new NonProcedureCommIF();
    private readonly ManualResetEvent _Cancel = new ManualResetEvent(false);
    private readonly char[] _Buffer = new char[64];
    private int _Length;

    public NonProcedureCommIFTests()
    {
        string stub = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/julabo_me.py");
        _Unit = Process.Start(new ProcessStartInfo("python3", stub) { RedirectStandardOutput = true });
        // Blocks until the stub prints its first line, which is used as the port name.
        _Port = _Unit.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _Comm.Close();
        _Unit.Kill();
    }

    private bool Send(string command)
    {
        return _Comm.SendCommand(command, 1000, ResponseMode.CL_MODE_STRICT, _Cancel);
    }

    private bool Recv(int dataLenMax, ResponseMode resMode, int nRecStartTimeOut = 300)
    {
        return _Comm.RecvCommandResult(_Buffer, dataLenMax, out _Length, '\r', nRecStartTimeOut, resMode, _Cancel);
    }

    private string Reply()
    {
        return new string(_Buffer, 0, _Length);
    }

    [Fact]
    public void SetpointIsSetAndReadBack()
    {
        Assert.True(_Comm.Open(_Port, 9600));
        Assert.True(Send("out_sp_00 37.5"));
        // The set command is expected to get no reply, so the receive fails after its 300 ms start
        // timeout.
        Assert.False(Recv(_Buffer.Length, ResponseMode.CL_MODE_STRICT));

        Assert.True(Send("in_sp_00"));
        Assert.True(Recv(_Buffer.Length, ResponseMode.CL_MODE_STRICT));
        Assert.Equal("37.50\r", Reply());
        Assert.True(Send("in_pv_00"));
        Assert.True(Recv(_Buffer.Length, ResponseMode.CL_MODE_STRICT));
        // The measured value is expected to match the new set point.
        Assert.Equal("37.50\r", Reply());
    }

    [Fact]
    public void MissingPortDoesNotOpen()
    {
        Assert.False(_Comm.Open(_Port + "-missing", 9600));
    }

    [Fact]
    public void ClosedPortRefusesSendAndRecv()
    {
        Assert.True(_Comm.Open(_Port, 9600));
        // Opened and then closed, so the calls run on a closed port rather than one never opened.
        _Comm.Close();
        Assert.False(Send("in_sp_00"));
        Assert.False(Recv(_Buffer.Length, ResponseMode.CL_MODE_STRICT));
    }

    [Fact]
    public void CancelStopsSendAndRecvAtOnce()
    {
        Assert.True(_Comm.Open(_Port, 9600));
        // Set before any call, so the send and a receive with a 5000 ms start timeout must both
        // fail; the 1000 ms bound shows the receive did not wait.
        _Cancel.Set();
        Assert.False(Send("in_sp_00"));
        Stopwatch sw = Stopwatch.StartNew();
        Assert.False(Recv(_Buffer.Length, ResponseMode.CL_MODE_STRICT, 5000));
        Assert.True(sw.ElapsedMilliseconds < 1000);
    }

    [Fact]
    public void FullBufferEndsRecv()
    {
        Assert.True(_Comm.Open(_Port, 9600));
        Assert.True(Send("in_sp_00"));
        // With dataLenMax 2, the receive is expected to succeed with the reply's first two
        // characters, before any CR.
        Assert.True(Recv(2, ResponseMode.CL_MODE_STRICT));
        Assert.Equal("20", Reply());
    }

    [Fact]
    public void NormalModePollsForReplyAndTimesOut()
    {
        Assert.True(_Comm.Open(_Port, 9600));
        Assert.True(Send("in_pv_00"));
        Assert.True(Recv(_Buffer.Length, ResponseMode.CL_MODE_NORMAL));
        Assert.Equal("20.00\r", Reply());
        Assert.True(Send("bogus"));
        // An unknown command is expected to get no reply, so polling ends with false.
        Assert.False(Recv(_Buffer.Length, ResponseMode.CL_MODE_NORMAL));
    }
}
