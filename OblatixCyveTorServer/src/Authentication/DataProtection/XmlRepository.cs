using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Authentication.CyveTor;

namespace Oblatix.CyveTor.Server.Authentication.DataProtection
{
    /// <summary>
    /// A simple XmlRepository that stores elements within a directory
    /// <br/>
    /// Encrypted with <see cref="XmlCryptography"/>.
    /// </summary>
    internal class XmlRepository : IXmlRepository
    {
        private readonly IGlobalAppSettingsSnapshot _settings;
        private readonly ILogger _logger;

        public XmlRepository(IGlobalAppSettingsSnapshot settings, ILoggerFactory loggerFactory)
        {
            _settings = settings;
            // The logger category is the authentication module, so these entries appear under it.
            _logger = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();
        }

        // The following methods are invoked by Data Protection when key material needs to
        // be persisted to untrusted storage or retrieved. They are not meant for public use.
        public IReadOnlyCollection<XElement> GetAllElements()
        {
            // A missing folder means no keys yet, so Data Protection will create new ones.
            DirectoryInfo di = GetKeyStorageDirectory();
            if (!di.Exists)
            {
                return Array.Empty<XElement>();
            }
            // Files that fail to load return null and are dropped, so the result holds only
            // readable keys.
            return di
                .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                .Select(fileInfo => LoadElement(fileInfo))
                .Where(e => e != null)
                .Cast<XElement>()
                .ToArray();
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            // Restricting the name to letters, digits and dashes ("key-{id}") keeps it from adding
            // path separators or leaving the key folder.
            if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                throw new InvalidOperationException("Invalid file name " + friendlyName + ". Must be non-empty and letters, digits and dashes only.");
            }

            DirectoryInfo di = GetKeyStorageDirectory();

            string targetFile = Path.Combine(di.FullName, friendlyName + ".xml");
            // Creating the folder is a no-op when it already exists.
            di.Create();

            // Automatically encrypt the XML element.
            File.WriteAllBytes(targetFile, XmlCryptography.Encrypt(element));

            // An existing file with the same name is overwritten by the write above.
            _logger.LogInformation("XmlRepository.StoreElement (" + friendlyName + ") to file: " + targetFile);
        }

        private XElement GetElementFromFile(string fileName)
        {
            XElement element = null;
            try
            {
                // Automatically decrypt the XML element.
                element = XmlCryptography.Decrypt(File.ReadAllBytes(fileName));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "XmlRepository.GetElementFromFile. Error retrieving {FileName}.", fileName);
                // Only a file whose content cannot be decrypted or parsed is damaged; deleting it
                // makes it disappear from the next listing, letting Data Protection generate a
                // replacement key instead of failing on every read. A file that cannot be read
                // just now (locked, an IO error, crypto not yet initialized) is kept.
                if (ex is CryptographicException || ex is XmlException)
                {
                    File.Delete(fileName);
                }

                // Do not propagate error, just silently re-create key file
                element = null;
            }

            return element;
        }

        private DirectoryInfo GetKeyStorageDirectory()
        {
            // All key files live in an "Auth" subfolder of the data directory.
            return new DirectoryInfo(Path.Combine(_settings.DataDir(), "Auth"));
        }

        private XElement LoadElement(FileSystemInfo fileInfo)
        {
            return GetElementFromFile(fileInfo.FullName);
        }
    }
}
