/*
 * Lists the kinds of chunk the program tells apart.
 */
namespace DrameDor.Models
{
    public enum ChunkTypeEnum
    {
        Normal,
        External,
        VideoBio,
        Merchandise
    }
}
