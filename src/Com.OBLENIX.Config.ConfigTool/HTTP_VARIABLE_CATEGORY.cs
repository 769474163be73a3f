/*
 * Five HTTP variable categories, each a distinct bit value so they can be combined.
 */
namespace Com.OBLENIX.Config.ConfigTool
{
   public enum HTTP_VARIABLE_CATEGORY
    {
        COMMON = 0x01,
        SERVER = 0x02,
        PUBPOINT = 0x04,
        USER = 0x08,
        TIMER = 0x10,
    }
}
