using log4net;

namespace WingSALD_II.Logger
{
    /** ログ出力先の一覧 */
    public static class Loggers
    {
        /** 通信ログ */
        public static readonly ILog ComLogger = LogManager.GetLogger("ComLogger");
    }
}
