namespace Torritix.Pla.P1.MessageClient
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// Overrides the StringWriter class in order to set custom text encoding.
    /// </summary>
    public sealed class CustomStringWriter : StringWriter
    {
        private readonly Encoding stringWriterEncoding;

        /// <summary>
        ///  Initializes a new instance of the <see cref="CustomStringWriter" /> class with default UTF8 encoding.
        /// </summary>
        public CustomStringWriter()
            : this(Encoding.UTF8)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomStringWriter" /> class with specified encoding.
        /// </summary>
        /// <param name="encoding">The user specific encoding.</param>
        public CustomStringWriter(Encoding encoding)
        {
            this.stringWriterEncoding = encoding;
        }

        /// <summary>
        /// Gets the encoding in which the output is written.
        /// </summary>
        public override Encoding Encoding
        {
            get { return this.stringWriterEncoding; }
        }
    }
}
