/*
 * Declares the ImageStore class, which has no members.
 */
namespace Velravo.WebApp
{
    public class ImageStore
    {
    }
}
