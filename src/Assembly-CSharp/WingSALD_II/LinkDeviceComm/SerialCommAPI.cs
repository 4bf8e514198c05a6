using System.IO.Ports;

namespace WingSALD_II.LinkDeviceComm
{
    /** 機器とつなぐシリアルポート（System.IO.Ports.SerialPort をそのまま使う） */
    public class SerialCommAPI : SerialPort
    {
    }
}
