/*
 * Enums for background music: track order, and source (folder or radio).
 */
namespace Evnoro.Models;

public enum BgmPlayMode
{
    Sequential,
    Random
}

public enum BgmSourceMode
{
    Folder,
    Radio
}
