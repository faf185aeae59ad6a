/*
 * Holds one shared read-only constant: the host name of the primary server.
 */
namespace RentaRo
{
    public static class Defines {
        public static readonly string PrimePrimaryServer = "primary.service.example";
    }
}
