/*
 * Declares a generic contract for saving and reading back named values of any type.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BluOSWindowsTools.Services.Secrets;

interface ISecretService
{
    void Set<T>(string name, T value);

    T Get<T>(string name);
}
