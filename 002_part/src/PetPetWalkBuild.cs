/// <summary>
/// Holds the build number that the updater compares with the manifest version and the uninstall
/// entry shows. It also holds the RSA public key, in XML form, that VerifyManifest loads to check
/// manifest signatures.
/// </summary>
internal static class PetPetWalkBuild
{
    internal const int WindowsVersion = 5;
    internal const string UpdatePublicKey = "<RSAKeyValue><Modulus>8IpzeeyaWhR9SpT+UVve5GhpDxKgR+nwXmHnqg6sZnD/LqOemvIHjDieDjsmTURj4kXAPMQ+bDmtx9IAK3qF4wpscbz7ezAhZ9udAHFieeEnl03cKApFbIpmg5ecVLwby7tDb8gWVzGjrIpYQ8Y/a/hY+eG6/L5x5w8Q9c8WUIFtuNmlA4sEVAwMkbXJoDYrimRD/5UhNbaUOe9m5x/jurcPn+Lum5Ftr/gOZuR2weLRNRCgQHjT6ydkjbe7JT/470Sxmos3hD41FSDLPduWKE3Xn/vOCklpxodCUhLMddGLj2NIQkxcRU5xrPhreBIpKNzHYJBWfOFMmiZyfepsNWQw/KQawCNzHixIQt6EYciMJyzBvrSxy0S7NzS6LDQukGvG5S+T40G9OQ9oAriFdidonldu0C9LFMBViPQuXjM8HmsTqrLyygC69lCCBKcRw2U7psEUr0yXg9fmeJL5qMLGU9ilnT/jdI2hySnzTZ6uudGWfBg9/39q4axQ9xop</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
