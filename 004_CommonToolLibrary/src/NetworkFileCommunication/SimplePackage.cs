using System;
using System.IO;
using System.IO.Packaging;
using CommonToolLibrary.Loggers;

namespace CommonToolLibrary.NetworkFileCommunication
{
    /// <summary>
    /// Simple class that allows for easy access to .Net Packaging features
    /// </summary>
    public static class SimplePackage
    {
        /// <summary>
        /// checks if a file exists in the .Net Zip format.
        /// </summary>
        /// <param name="zipFileName">zip file to check.</param>
        /// <param name="fileToCheck">file to check for.</param>
        /// <returns>true if file exists and is a zip, otherwise false.</returns>
        public static bool HasPart(string zipFileName, Uri fileToCheck)
        {
            EventLogger.Add(() => string.Format("Entering SimplePackage:HasPart({0}, {1})", zipFileName, fileToCheck));

            // A missing zip is not an error to callers of this method; it only logs a warning and
            // answers false.
            if (System.IO.File.Exists(zipFileName))
            {
                try
                {
                    // FileMode.Open never creates the zip, and a file that is not a valid package
                    // throws into the catch.
                    using (Package package = Package.Open(zipFileName, System.IO.FileMode.Open))
                    {
                        EventLogger.Add(() => string.Format("Exiting SimplePackage:HasPart({0}, {1})", zipFileName, fileToCheck));
                        // The exit trace runs before the lookup, because the return value comes
                        // from inside the using block.
                        return package.PartExists(fileToCheck);
                    }
                }
                catch (System.Exception ex)
                {
                    // Every failure to open is reported as a non-package file, even when the cause
                    // is something else such as a lock.
                    EventLogger.Add(string.Format("Provided file is not a .Net Package: '{0}'. Exception : {1}", zipFileName, ex.ToString()), MsgType.Error);
                    EventLogger.Add(() => string.Format("Exiting SimplePackage:HasPart({0}, {1})", zipFileName, fileToCheck));
                    return false;
                }
            }
            else
            {
                EventLogger.Add(string.Format("Query/Action requested on non-existent Zip file '{0}'.", zipFileName), MsgType.Warning);
            }

            EventLogger.Add(() => string.Format("Exiting SimplePackage:HasPart({0}, {1})", zipFileName, fileToCheck));
            return false;
        }

        /// <summary>
        /// gets a requested file from the .Net Zip format.
        /// </summary>
        /// <param name="zipFileName">zip file to check.</param>
        /// <param name="fileToGet">file to get.</param>
        /// <param name="file">resulting file, otherwise an empty stream.</param>
        /// <returns>error code of the function.</returns>
        public static CommonErrorCodes GetFile(string zipFileName, Uri fileToGet, out Stream file)
        {
            EventLogger.Add(() => string.Format("Entering SimplePackage:GetFile({0}, {1})", zipFileName, fileToGet));
            // The out stream is set to Stream.Null first, so callers get a usable empty stream on
            // every failure path.
            file = Stream.Null;

            if (System.IO.File.Exists(zipFileName))
            {
                try
                {
                    using (Package package = Package.Open(zipFileName, System.IO.FileMode.Open))
                    {
                        if (package.PartExists(fileToGet))
                        {
                            PackagePart part = package.GetPart(fileToGet);
                            // The part is copied into memory because its stream is no longer
                            // usable once the package is disposed.
                            file = new MemoryStream();
                            part.GetStream().CopyTo(file);
                            // The copy leaves the position at the end, so it is rewound for the
                            // caller to read from the start.
                            file.Position = 0;

                            // The success path returns without writing the exit trace that the
                            // other paths log.
                            return CommonErrorCodes.Success;
                        }
                        else
                        {
                            EventLogger.Add(string.Format("Requested file '{0}' does not exist in zip '{1}'.", fileToGet, zipFileName), MsgType.Warning);
                            EventLogger.Add(() => string.Format("Exiting SimplePackage:GetFile({0}, {1})", zipFileName, fileToGet));
                            return CommonErrorCodes.Process_ResourceNotFound;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.Add(string.Format("Provided file is not a .Net Package: '{0}'. Exception : {1}", zipFileName, ex.ToString()), MsgType.Error);
                    EventLogger.Add(() => string.Format("Exiting SimplePackage:GetFile({0}, {1})", zipFileName, fileToGet));
                    // Open and read errors are reported as FileInvalidFormat, which is kept
                    // distinct from a missing zip (FileNotFound).
                    return CommonErrorCodes.FileInvalidFormat;
                }
            }
            else
            {
                EventLogger.Add(string.Format("Query/Action requested on non-existent Zip file '{0}'.", zipFileName), MsgType.Warning);
            }

            EventLogger.Add(() => string.Format("Exiting SimplePackage:GetFile({0}, {1})", zipFileName, fileToGet));
            return CommonErrorCodes.FileNotFound;
        }

        /// <summary>
        /// removes a file from an existing package.
        /// </summary>
        /// <param name="zipFileName">package to remove it from.</param>
        /// <param name="fileToRemove">file to remove.</param>
        /// <returns>errorcode of the function.</returns>
        public static CommonErrorCodes RemoveFile(string zipFileName, Uri fileToRemove)
        {
            EventLogger.Add(() => string.Format("Entering SimplePackage:RemoveFile({0}, {1})", zipFileName, fileToRemove));
            if (System.IO.File.Exists(zipFileName))
            {
                try
                {
                    // Deleting a part rewrites the zip when the package is disposed at the end of
                    // this block.
                    using (Package package = Package.Open(zipFileName, System.IO.FileMode.Open))
                    {
                        // Removing a part that is not present still counts as Success.
                        if (package.PartExists(fileToRemove))
                        {
                            package.DeletePart(fileToRemove);
                        }

                        EventLogger.Add(() => string.Format("Exiting SimplePackage:RemoveFile({0}, {1})", zipFileName, fileToRemove));
                        return CommonErrorCodes.Success;
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.Add(string.Format("Provided file is not a .Net Package: '{0}'. Exception : {1}", zipFileName, ex.ToString()), MsgType.Error);
                    EventLogger.Add(() => string.Format("Exiting SimplePackage:RemoveFile({0}, {1})", zipFileName, fileToRemove));
                    return CommonErrorCodes.FileInvalidFormat;
                }
            }
            else
            {
                EventLogger.Add(string.Format("Query/Action requested on non-existent Zip file '{0}'.", zipFileName), MsgType.Warning);
            }

            EventLogger.Add(() => string.Format("Exiting SimplePackage:RemoveFile({0}, {1})", zipFileName, fileToRemove));
            return CommonErrorCodes.FileNotFound;
        }

        /// <summary>
        /// adds the provided file to the package.
        /// </summary>
        /// <param name="zipFileName">package to add the file to.</param>
        /// <param name="fileToAdd">file to add to the package.</param>
        /// <returns>error code result after adding.</returns>
        public static CommonErrorCodes AddFile(string zipFileName, Uri fileToAdd)
        {
            // The Uri names the local file to read; its file name becomes the part name at the root
            // of the package.
            using (FileStream fs = new FileStream(fileToAdd.LocalPath, FileMode.Open, FileAccess.Read))
            {
                return AddFile(zipFileName, new Uri("/" + Path.GetFileName(fileToAdd.LocalPath), UriKind.Relative), fs);
            }
        }

        /// <summary>
        /// adds the provided file to the package.
        /// </summary>
        /// <param name="zipFileName">package to add the file to.</param>
        /// <param name="fileToAdd">file to add to the package.</param>
        /// <param name="fileInMemory">stream containing the information to add to the zip</param>
        /// <returns>error code result after adding.</returns>
        public static CommonErrorCodes AddFile(string zipFileName, Uri fileToAdd, Stream fileInMemory)
        {
            // The caller keeps ownership of fileInMemory; it is read from its current position and
            // is never disposed here.
            EventLogger.Add(() => string.Format("Entering SimplePackage:AddFile({0}, {1})", zipFileName, fileToAdd));

            try
            {
                // Open or Create zip file on local machine for write access.
                using (Package package = Package.Open(zipFileName, FileMode.OpenOrCreate))
                {
                    // An existing part is deleted first because CreatePart throws when the name is
                    // already used, so adding acts as a replace.
                    if (package.PartExists(fileToAdd))
                    {
                        package.DeletePart(fileToAdd);
                    }

                    // Create parts (streams) within the package that are to be compressed.  This allows us to 'address' each file that's part of the package using a unique ID.
                    using (Stream fileEntry = package.CreatePart(fileToAdd, string.Empty, CompressionOption.Normal).GetStream(FileMode.Create))
                    {
                        fileInMemory.CopyTo(fileEntry);
                    }

                    EventLogger.Add(() => string.Format("Exiting SimplePackage:AddFile({0}, {1})", zipFileName, fileToAdd));
                    return CommonErrorCodes.Success;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including an unreadable source stream, is reported as an invalid
                // package format.
                EventLogger.Add(string.Format("Provided file is not a .Net Package: '{0}'. Exception : {1}", zipFileName, ex.ToString()), MsgType.Error);
                EventLogger.Add(() => string.Format("Exiting SimplePackage:AddFile({0}, {1})", zipFileName, fileToAdd));
                return CommonErrorCodes.FileInvalidFormat;
            }
        }
    }
}
