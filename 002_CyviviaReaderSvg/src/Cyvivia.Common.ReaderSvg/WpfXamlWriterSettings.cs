/*
 * Adds nothing to BaseXamlWriterSettings; every default comes from the base constructor.
 */
namespace Cyvivia.Common.ReaderSvg
{
	public class WpfXamlWriterSettings : BaseXamlWriterSettings
	{
        public WpfXamlWriterSettings()
        {
        }
    }
}
