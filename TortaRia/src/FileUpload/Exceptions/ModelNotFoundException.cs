/*
 * An Exception subclass whose sole constructor takes no arguments and passes none on.
 */
namespace TortaRia.FileUpload.Exceptions
{
    public class ModelNotFoundException : Exception
    {
        public ModelNotFoundException() : base()
        { }
    }
}
