using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using log4net.Config;

namespace Api
{
    /// <summary>
    /// The logger levels of the log4net configuration file beside Api.dll
    /// </summary>
    public static class LogConfiguration
    {
        private static readonly string FilePath = Path.Combine(Product.ProductPath, "log4net.config");

        /// <summary>
        /// Gives the level that the file sets for <paramref name="loggerName"/> ("root" for the
        /// root logger), null where it sets none
        /// </summary>
        public static string GetLogLevel(string loggerName)
        {
            return (string)FindLogger(XDocument.Load(FilePath), loggerName)?.Element("level")?.Attribute("value");
        }

        /// <summary>
        /// Writes the level of <paramref name="loggerName"/> into the file and configures log4net
        /// from it again
        /// </summary>
        public static void SetLogLevel(string loggerName, string level)
        {
            var document = XDocument.Load(FilePath);
            var logger = FindLogger(document, loggerName);
            if (logger == null)
            {
                logger = new XElement("logger", new XAttribute("name", loggerName));
                document.Root.Add(logger);
            }

            if (logger.Element("level") == null)
            {
                logger.AddFirst(new XElement("level"));
            }

            logger.Element("level").SetAttributeValue("value", level);
            document.Save(FilePath);

            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), new FileInfo(FilePath));
        }

        private static XElement FindLogger(XDocument document, string loggerName)
        {
            if (loggerName == "root")
            {
                return document.Root.Element("root");
            }

            return document.Root.Elements("logger").FirstOrDefault(logger => (string)logger.Attribute("name") == loggerName);
        }
    }
}
