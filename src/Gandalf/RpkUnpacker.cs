/*
 * Extracts a product's package archives for one platform and can also write product and package
 * database files. Unpack reads the product manifest, keeps the packages that support the platform,
 * and copies the manifest file and the neighbouring .rlf files into targetRootDir/targetName. It
 * then starts a task that handles each package archive in parallel. Each worker first reads the
 * archive's own manifest to learn which payloads belong to the platform, and then extracts those
 * .tar.gz payloads into targetRootDir. A case-insensitive name set shared by all workers gives
 * each extracted path to the first entry that claims it. Progress is reported as the finished
 * fraction of archive bytes.
 */
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using tar_cs;

namespace RobotStudio.Services.Systems.Gandalf
{
    public static class RpkUnpacker
    {
        /// <summary>
        /// Everything before Task.Run runs on the calling thread, so manifest, copy and file-size
        /// errors throw from Unpack itself rather than from the returned task.
        /// </summary>
        public static Task Unpack(string rmfPath, Action<double> progress, CancellationToken cancellationToken, string targetRootDir, bool genRimData, PlatformType platform, string targetName = null)
        {
            ProductInformation productInfo = new ProductInformation(rmfPath);
            ProductManifestReader manifest = ProductManifestReader.ProductManifestFileReader(productInfo.ProductManifestStream);
            // Packages from all detail groups are flattened and then filtered by
            // SupportedPlatForms.
            List<RobotPackage> paks = manifest.PackageInfo.robotPackageDetails.Values
                .SelectMany(d => d.robotPackage).Where(p => p.SupportedPlatForms.Contains(platform)).ToList();

            if (targetName == null)
                targetName = productInfo.ProductIdentity.ToString();

            string rpkDir = Path.GetDirectoryName(rmfPath);
            string targetDir = Path.Combine(targetRootDir, targetName);
            string rmfFileName = Path.GetFileName(rmfPath);
            Directory.CreateDirectory(targetDir);
            // File.Copy without overwrite throws if the target already holds a file of that name.
            File.Copy(rmfPath, Path.Combine(targetDir, rmfFileName));
            foreach (var f in Directory.GetFiles(rpkDir, "*.rlf"))
            {
                File.Copy(f, Path.Combine(targetDir, Path.GetFileName(f)));
            }
            // Only the keys are used: archive entry names, compared case-insensitively, that have
            // already been claimed by some payload on any thread.
            ConcurrentDictionary<string, object> fileNames = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Package ids are file names in the manifest's directory; duplicate ids are removed
            // case-insensitively so each archive is processed once.
            List<string> rpks = paks.Select(p => Path.Combine(rpkDir, p.Id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // FileInfo.Length throws for a missing archive, so a missing package fails before
            // extraction starts.
            long totalRpkSize = rpks.Sum(r => new FileInfo(r).Length);
            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null) context = new SynchronizationContext();

            // Written only through Interlocked.Add, because several workers finish archives
            // concurrently.
            long processedRpkSize = 0;
            return Task.Run(() =>
            {
                ParallelOptions options = new ParallelOptions();
                // With the token in the options, Parallel.ForEach stops starting archives on
                // cancellation and throws OperationCanceledException, which faults the returned
                // task as cancelled and skips the database step.
                options.CancellationToken = cancellationToken;
                Parallel.ForEach(rpks, options, rpk =>
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    HashSet<string> rpkpayloadsetsToDeploy = null;
                    // Any platform other than Controller uses the "rc" tag.
                    string platformStr = platform == PlatformType.Controller ? "vc" : "rc";
                    try
                    {
                        using (var rpkStream = File.OpenRead(rpk))
                        {
                            TarReader rpkReader = new TarReader(rpkStream);
                            // The first pass only looks for the archive manifest and stops
                            // scanning once it has been read.
                            while (rpkReader.MoveNext(true))
                            {
                                if (string.Equals(rpkReader.FileInfo.FileName, "META-INF/MANIFEST.XML", StringComparison.OrdinalIgnoreCase))
                                {
                                    var ms = new MemoryStream();
                                    rpkReader.Read(ms);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    var pm = XDocument.Load(ms);
                                    // A missing element makes this chain throw, which the catch
                                    // below turns into "deploy everything".
                                    var payloads = pm.Element("rpk_manifest").Element("res").Elements("payload");
                                    rpkpayloadsetsToDeploy = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                                    foreach (var pl in payloads)
                                    {
                                        if (pl.Element("platforms").Elements("platform").Any(e => string.Equals(e.Value, platformStr, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            rpkpayloadsetsToDeploy.Add((string)pl.Attribute("id"));
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                        // A null set disables payload filtering, so every .tar.gz entry is
                        // extracted; the set also stays null when the archive has no manifest
                        // entry.
                        rpkpayloadsetsToDeploy = null;
                    }

                    // The archive is opened again so the second pass scans entries from the start.
                    using (var rpkStream = File.OpenRead(rpk))
                    {
                        TarReader rpkReader = new TarReader(rpkStream);
                        while (rpkReader.MoveNext(true))
                        {
                            // This return only ends the current archive, and that archive's size
                            // is never added to the progress.
                            if (cancellationToken.IsCancellationRequested) return;
                            if (rpkReader.FileInfo.EntryType == EntryType.File ||
                                rpkReader.FileInfo.EntryType == EntryType.FileObsolete)
                            {
                                string rpkEntry = rpkReader.FileInfo.FileName;
                                // Entries that are not .tar.gz payloads are skipped.
                                if (rpkEntry.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
                                {
                                    if(rpkpayloadsetsToDeploy != null)
                                    {
                                        string payloadsetName = Path.GetFileName(rpkEntry);
                                        // For example, "data/base.tar.gz" gives the payload id
                                        // "base", which is then looked up case-insensitively.
                                        payloadsetName = payloadsetName.Substring(0, payloadsetName.Length - ".tar.gz".Length);
                                        if(!rpkpayloadsetsToDeploy.Contains(payloadsetName))
                                        {
                                            continue;
                                        }
                                    }
                                    // The compressed payload is copied to a temp file first, so
                                    // the outer tar reader is not read from while decompression
                                    // runs. The temp file is deleted when its stream closes, also
                                    // on cancellation or when extraction throws.
                                    string tempFile = Path.GetTempFileName();
                                    using (var tgzStream = File.OpenWrite(tempFile))
                                    {
                                        rpkReader.Read(tgzStream);
                                    }
                                    using (var tgzStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
                                    {                      
                                        using (GZipStream zipStream = new GZipStream(tgzStream, CompressionMode.Decompress))
                                        {
                                            TarReader payloadReader = new TarReader(zipStream);
                                            while (payloadReader.MoveNext(true))
                                            {
                                                if (cancellationToken.IsCancellationRequested) return;
                                                string entryName = payloadReader.FileInfo.FileName;
                                                // fix for long path names
                                                if (entryName == "././@LongLink")
                                                {
                                                    // get real path name
                                                    MemoryStream ms = new MemoryStream();
                                                    payloadReader.Read(ms);
                                                    ms.Position = 0;
                                                    // An entry named "././@LongLink" carries the real
                                                    // name of the next entry as NUL-padded data. After
                                                    // the name is read, MoveNext moves to the entry it
                                                    // describes, so the code below handles that entry's
                                                    // contents under the long name.
                                                    entryName = new StreamReader(ms).ReadToEnd().Replace("\0", "");
                                                    payloadReader.MoveNext(true);
                                                }

                                                //read filename
                                                if (fileNames.TryAdd(entryName, null))
                                                {
                                                    entryName = Path.Combine(targetRootDir, entryName);
                                                    // Names that resolve outside targetRootDir, such as
                                                    // "../x", are skipped.
                                                    if (!IsWithinDirectory(targetRootDir, entryName))
                                                    {
                                                        continue;
                                                    }
                                                    if(payloadReader.FileInfo.EntryType == EntryType.Directory)
                                                    {
                                                        Directory.CreateDirectory(entryName);
                                                    }
                                                    else
                                                    {
                                                        Directory.CreateDirectory(Path.GetDirectoryName(entryName));
                                                        // A name ending in a separator has no file name and
                                                        // creates only its directory.
                                                        if (!string.IsNullOrEmpty(Path.GetFileName(entryName)))
                                                        {
                                                            //read file contents
                                                            using (var outStream = File.Create(entryName))
                                                            {
                                                                // File.Create replaces any file left from an earlier
                                                                // run.
                                                                payloadReader.Read(outStream);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // Progress is added only after an archive has been fully handled. For archives
                    // of 30 and 70 bytes, finishing the 30-byte one reports 0.3.
                    long processed = Interlocked.Add(ref processedRpkSize, new FileInfo(rpk).Length);

                    // The callback runs on whichever worker thread finished, and calls from
                    // different workers can overlap.
                    if (progress != null)
                        progress(processed / (double)totalRpkSize);
                });
                // This step runs only after every archive has finished without cancellation.
                if (genRimData)
                {
                    // The database directory is a sibling of targetDir, named with a "_db" suffix.
                    string rimData = targetDir + "_db";
                    Directory.CreateDirectory(rimData);
                    // Both database files share this single timestamp.
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                    XDocument doc = new XDocument(
                        new XElement("product_database",
                            new XElement("product",
                                new XAttribute("name", productInfo.ProductIdentity.Name),
                                new XAttribute("version", productInfo.ProductIdentity.Version),
                                new XElement("installed_datetime", now),
                                new XElement("installed_path", targetDir),
                                new XElement("manifest_location", targetDir),
                                new XElement("manifest_file", rmfFileName))));
                    doc.Save(Path.Combine(rimData, "product_db.xml"));

                    XDocument pakdoc = new XDocument(new XElement("package_database",
                            paks.Select(p => new XElement("package",
                                    new XAttribute("name", Path.GetFileNameWithoutExtension(p.Id).Split(new[] { '_', '-' })[0]),
                                    new XAttribute("version", productInfo.ProductIdentity.Version),
                                    new XElement("installed_datetime", now),
                                    new XElement("installed_path", targetDir)))));

                    pakdoc.Save(Path.Combine(rimData, "package_db.xml"));
                    foreach (var p in paks)
                    {
                        // Each per-package folder uses the id's full file name, including the
                        // extension, and gets dat and script subfolders joined with a backslash.
                        string dirbase = Path.Combine(rimData, Path.GetFileName(p.Id));
                        Directory.CreateDirectory(dirbase);
                        Directory.CreateDirectory(dirbase + "\\dat");
                        Directory.CreateDirectory(dirbase + "\\script");
                    }
                }
            });
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // GetFullPath resolves ".." segments, and trimming separators makes "C:\out\" and
            // "C:\out" compare equal; an empty baseDir means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators);
            string full = Path.GetFullPath(path).TrimEnd(separators);
            // Adding the separator to the prefix stops "C:\out2\x" from passing as inside
            // "C:\out".
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
