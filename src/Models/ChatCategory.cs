/*
 * Coarse chat kinds with fixed numeric values from 0 to 3.
 */
namespace TelegramClient.Models
{
    public enum ChatCategory
    {
        Private = 0,
        Group = 1,
        Channel = 2,
        Other = 3
    }
}
