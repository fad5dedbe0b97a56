/*
 * Reports internal storage sizes in bytes for the file system that holds the app's documents
 * directory. Each getter builds a new StatFs for that directory and multiplies a block count by
 * the block size. The setters are empty, so any assigned value is discarded.
 */
using CyroRex.Components;
using CyroRex.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.DeviceStats))]
namespace CyroRex.Android
{
    public class DeviceStats : IDeviceStats
    {
        /// <summary>
        /// Selects which of the three computed sizes GetStorageInfo returns.
        /// </summary>
        enum StorageType
        {
            Available,
            Free,
            Total
        }

        public long AvailableInternalStorage
        {
            get
            {
                return GetStorageInfo(StorageType.Available);
            }
            set { }
        }

        public long FreeInternalStorage
        {
            get
            {
                return GetStorageInfo(StorageType.Free);
            }
            set { }
        }

        public long TotalInternalStorage
        {
            get
            {
                return GetStorageInfo(StorageType.Total);
            }
            set { }
        }

        private long GetStorageInfo(StorageType storageType)
        {
            global::Android.OS.StatFs localStatFs = new global::Android.OS.StatFs(ApplicationManager.DocumentsDirectory);
            long totalWorldSize = 0;
            long freeWorldSize = 0;
            long availableWorldSize = 0;

            // Both branches use the Long accessors and give the same products, so the result is
            // the same whichever side of the SDK 18 check the device falls on.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 18)
            {
                long l = localStatFs.BlockSizeLong;
                // For example, 1,000,000 blocks of 4096 bytes give 4,096,000,000 bytes, which is
                // larger than an int can hold, so the product is kept in a long.
                totalWorldSize = (localStatFs.BlockCountLong * localStatFs.BlockSizeLong);
                // Available counts only the blocks an ordinary app may use. Free also counts
                // blocks reserved by the system, so available is never more than free.
                availableWorldSize = (localStatFs.AvailableBlocksLong * localStatFs.BlockSizeLong);
                freeWorldSize = (localStatFs.FreeBlocksLong * localStatFs.BlockSizeLong);
            }
            else
            {
                totalWorldSize = (localStatFs.BlockCountLong * localStatFs.BlockSizeLong);
                availableWorldSize = (localStatFs.AvailableBlocksLong * localStatFs.BlockSizeLong);
                freeWorldSize = (localStatFs.FreeBlocksLong * localStatFs.BlockSizeLong);
            }

            switch (storageType)
            {
                case StorageType.Available:
                    return availableWorldSize;
                case StorageType.Free:
                    return freeWorldSize;
                case StorageType.Total:
                    return totalWorldSize;
            }

            // Reached only when a value outside the three enum members is passed.
            return 0;
        }
    }
}
