namespace WingSALD_II.LinkDeviceInterface
{
    /** 受信の仕方 */
    public enum ResponseMode
    {
        /** 受信キューを見ずにポーリングで読む */
        CL_MODE_NORMAL,
        /** 受信キューにデータが来るまで待ってから読む */
        CL_MODE_STRICT
    }
}
