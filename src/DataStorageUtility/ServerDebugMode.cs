namespace DataStorageUtility
{
    /// <summary>
    /// Switches read from the settings each time they are asked for; a missing one is off.
    /// </summary>
    public static class ServerDebugMode
    {
        public static bool IsUploadDataInChunksEnabled()
        {
            return IsEnabled("UploadDataInChunks");
        }

        public static bool IsKeepLocalServerCacheOnCoHostedServersEnabled()
        {
            return IsEnabled("KeepLocalServerCacheOnCoHostedServers");
        }

        private static bool IsEnabled(string key)
        {
            bool enabled;
            return bool.TryParse(DataStorageUtils.ReadSetting(key), out enabled) && enabled;
        }
    }
}
