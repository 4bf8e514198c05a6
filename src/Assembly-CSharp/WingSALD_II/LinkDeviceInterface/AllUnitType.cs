/*
 * Unit kind codes, with UNKNOWN as -1 outside the known values.
 */
namespace WingSALD_II.LinkDeviceInterface
{
    /** 接続するユニットの種類（全ユニット共通） */
    public enum AllUnitType
    {
        UNKNOWN = -1,
        JULABOME = 4,
        BREADER = 5
    }
}
