/*
 * Command-line example that opens the port named by the first argument at 9600 baud, then sends
 * each remaining argument as a command and prints its reply or "no reply".
 */
using System;
using System.Threading;
using WingSALD_II.LinkDeviceInterface;
using WingSALD_II.NonProcedureComm;

/**
 * 使い方: Example ポート コマンド...
 * ポートを開き、コマンドを順に送って返答を表示する
 */
class Program
{
    static int Main(string[] args)
    {
        // Without a log4net configuration, the reason Open logs for a failed port would not be
        // shown.
        log4net.Config.BasicConfigurator.Configure();

        NonProcedureCommIF comm = new NonProcedureCommIF();
        if (args.Length < 1)
        {
            Console.WriteLine("usage: Example PORT COMMAND...");
            return 1;
        }
        if (!comm.Open(args[0], 9600))
        {
            return 1; // 理由は ComLogger が出す
        }

        // Never set, so only the 1000 ms timeouts end a wait.
        ManualResetEvent cancelEvent = new ManualResetEvent(false);
        char[] buffer = new char[256];
        for (int i = 1; i < args.Length; i++)
        {
            int length;
            // Because of &&, a reply is read only if the send succeeded.
            if (comm.SendCommand(args[i], 1000, ResponseMode.CL_MODE_STRICT, cancelEvent)
                && comm.RecvCommandResult(buffer, buffer.Length, out length, '\r', 1000
                    , ResponseMode.CL_MODE_STRICT, cancelEvent))
            {
                Console.WriteLine("{0} -> {1}", args[i], new string(buffer, 0, length).TrimEnd('\r'));
            }
            else
            {
                Console.WriteLine("{0} -> no reply", args[i]);
            }
        }
        comm.Close();
        return 0;
    }
}
