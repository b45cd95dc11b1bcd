/*
 * Gives temporary access to a data file on a volume that has no drive letter and is found by its
 * label. The constructor picks the volume through WMI. Each public method mounts that volume into
 * a folder under the system drive's root, works on the file there, then unmounts it and removes
 * the folder. Mounting and unmounting use the kernel32 volume mount point calls. Unmounting runs
 * in a finally block, and only when mounting reported success.
 */
using System;
using System.IO;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;

namespace BRIVAZA
{
    internal class MountDrives
    {
        /// <summary>
        /// Volume chosen by the constructor. It stays null when no volume matched, so every mount
        /// attempt returns false and the file methods do nothing.
        /// </summary>
        private ManagementObject RecVol;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean SetVolumeMountPoint(String lpszVolumeMountPoint, String lpszVolumeName);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean DeleteVolumeMountPoint(String lpszVolumeMountPoint);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern String GetLastError();

        private string RECVOLPATH = "";

        public MountDrives(string mountFolder)
        {
            // Folder name built from the label, e.g. label Recovery gives Recovery_mountBRIVAZA\,
            // which is later placed under the system drive root.
            RECVOLPATH = mountFolder + "_mountBRIVAZA\\";
            ManagementObjectSearcher searcher =
                            new ManagementObjectSearcher("Select * from Win32_Volume");

            ManagementObjectCollection vols = searcher.Get();
            PropertyDataCollection props;
            string label = null;
            foreach (ManagementObject vol in vols)
            {
                props = vol.Properties;

                label = (null == props["Label"].Value ? null : props["Label"].Value.ToString());

                // Only volumes without a drive letter are considered. When several share the
                // label, the last one enumerated is kept.
                if (null == (null == props["DriveLetter"].Value ? null :
                    props["DriveLetter"].Value.ToString()))
                {

                    if (null != label && label.Equals(mountFolder, StringComparison.CurrentCultureIgnoreCase))
                    {
                        RecVol = vol;
                    }
                }
            }
        }

        public void WriteFile(string date)
        {
            // With system directory C:\Windows\system32 the root is C:\, so path becomes
            // C:\Recovery_mountBRIVAZA\ for the label Recovery.
            string path = String.Format("{0}{1}", Path.GetPathRoot(Environment.SystemDirectory),
                                        RECVOLPATH);
            bool mounted = false;
            try
            {
                mounted = MountRecoveryVolume(path);

                if (mounted)
                {
                    StreamWriter WSDFile = new StreamWriter(path + "HP_WSD.dat");
                    WSDFile.Write(date);
                    WSDFile.Close();
                }
            }
            finally
            {
                if (mounted)
                {
                    UnmountRecoveryVolume(path);
                }
            }
        }

        public string ReadFile()
        {
            string path = String.Format("{0}{1}", Path.GetPathRoot(Environment.SystemDirectory),
                                        RECVOLPATH);

            bool mounted = false;
            try
            {
                mounted = MountRecoveryVolume(path);

                if (mounted && File.Exists(path + "HP_WSD.dat"))
                {
                    StreamReader WSDFile = new StreamReader(path + "HP_WSD.dat", Encoding.Default);
                    string date = WSDFile.ReadToEnd();
                    WSDFile.Close();
                    return date;
                }
            }
            finally
            {
                if (mounted)
                {
                    UnmountRecoveryVolume(path);
                }
            }
            // Reached when mounting failed or the file is absent, so an empty string means no
            // stored value.
            return "";
        }

        public string DeleteFile()
        {
            string path = String.Format("{0}{1}", Path.GetPathRoot(Environment.SystemDirectory),
                                        RECVOLPATH);
            bool mounted = false;
            try
            {
                mounted = MountRecoveryVolume(path);

                if (mounted)
                {
                    File.Delete(path + "HP_WSD.dat");
                }
            }
            finally
            {
                if (mounted)
                {
                    UnmountRecoveryVolume(path);
                }
            }
            return "";
        }

        private bool MountRecoveryVolume(string mountPoint)
        {
            if (RecVol == null)
                return false;

            // Create the mount folder
            Directory.CreateDirectory(mountPoint);

            // SetVolumeMountPoint needs a trailing backslash on the mount folder. The DeviceID
            // property holds the volume GUID path that the call takes as the volume name.
            string result = (mountPoint.EndsWith("\\") ? mountPoint : mountPoint + "\\");
            string GUID = RecVol.Properties["DeviceID"].Value.ToString();

            return SetVolumeMountPoint(result, GUID);
        }

        private bool UnmountRecoveryVolume(string mountPoint)
        {
            // The mount point is removed first so the folder is empty, because Directory.Delete
            // without recursion only removes an empty folder.
            bool result = DeleteVolumeMountPoint(mountPoint.EndsWith("\\") ? mountPoint : mountPoint + "\\");

            // Clean up the mount folder
            Directory.Delete(mountPoint);

            return result;
        }
    }
}
