/*
 * Receives commands as JSON arrays of strings, runs the signing, certificate-checking and setting
 * operations they name, and returns JSON text or integer codes. Most commands first flatten the
 * array with JArrayToArray and decode base64 payloads. They then pick an X509Certificate2 through
 * CertificateHandle and hand the bytes to a format signer (Xml, Cms, Pdf or Office). Each signer's
 * integer result and output bytes are turned into a JSON string by GetResult, which calls
 * CreateJsonResult. Static properties hold process-wide settings (language, token-only and
 * PKCS#11-only lookup, forced certificate list, license state), which the setter commands change
 * and later certificate lookups read, so a setting made on one instance affects every other. The
 * class also opens a file picker, stores a license key, signs a message with embedded values, and
 * wraps certificate validity, OCSP and CRL checks.
 */
using InternetExplorerModule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using PrivoRio.Common;
using PrivoRio.Signatures;
using PrivoRio.Token;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Instances carry only the three readonly strings and no per-request state. Settings shared
    /// between calls live in the static properties below, and the constructor also writes the
    /// shared Main.VERSION.
    /// </summary>
    public class DocumentSigner
    {

        /// <summary>
        /// Builds a small JSON object by string formatting, used by the setter and license commands
        /// with code -1 for failure and 1 for success. For example, CreateJsonResult(1, "", "Set
        /// option successfully") yields {"code":1, "data":"", "error":"Set option successfully"}.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string errDesc)
        {
            string s = String.Format("\"code\":{0}, \"data\":\"{1}\", \"error\":\"{2}\"", code, baseData, errDesc);
            // The braces are added by concatenation because a literal brace inside a String.Format
            // pattern would have to be written as {{ or }}.
            return "{" + s + "}";
        }

        /// <summary>
        /// Same shape as the three-argument form, with an extra "type" field placed between "data"
        /// and "error".
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc)
        {
            string s = String.Format("\"code\":{0}, \"data\":\"{1}\", \"type\":\"{2}\", \"error\":\"{3}\"", code, baseData, type, errDesc);
            return "{" + s + "}";
        }

        /// <summary>
        /// Every result made by GetResult goes through this overload. Json.NET serializes the
        /// DataResponse object, so quoting and escaping of the values are done by the serializer
        /// rather than by hand. The field names come from DataResponse.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc, string serial)
        {
            DataResponse response = new DataResponse(code, baseData, type, errDesc, serial);
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Fixed hex string that SignMessage returns instead of a signature when the request has no
        /// message entry.
        /// </summary>
        private readonly string defaultHex = "933fcecbe9862af237817ae4d54c7ee6b843b1b4172b3dd7ca65aaabf2826670d9863c2b13fd7e1ed1e178f1d40c6cc1456c3748696fa9f27fe13ddb49f045930d96cb2693426f7b5af5887b3e071cfb4d01cb8315654a872d842bcf2b444c51d27462b710086fc1a616174d90ec966833a26db3f81f69ae9d1c089230b57af2";
        /* certificate of application */
        private readonly string certHex = "N0czMzc8MzM3PDMzN0UzMzY3MzM3NDMzNzwzMzc1MzM3NDMzOkQzMzc2MzM3NjMzNzYzMzozMzM5STMzNzozMzc2MzM4NjMzOjQzMzc6MzM4NjMzNzwzMzk1MzM2NjMzNzczMzg0MzM3ODMzNzszMzc0MzM5NDMzNzYzMzc2MzM3NjMzOUkzMzo2MzM3ODMzOTozMzk6MzM6NDMzNzszMzdHMzM3PDMzNzwzMzdFMzM5OjMzOkQzMzc2MzM3NjMzNzUzMzhEMzM5OjMzNzozMzc2MzM4NjMzOjQzMzc6MzM4NjMzNzwzMzk1MzM2NjMzNzczMzg0MzM3ODMzNzszMzc0MzM5NDMzNzYzMzc2MzM3NTMzODwzMzlFMzM3ODMzOTozMzk6MzM4OjMzNzkzMzdHMzM3PDMzNzwzMzc5MzM5OjMzODczMzc2MzM3NjMzNzUzMzg7MzM2MzMzNzozMzc2MzM6PDMzOjQzMzc6MzM4NjMzNzwzMzk1MzM2NjMzNzczMzg0MzM3ODMzN0czMzc2MzM5OjMzNzgzMzc2MzM5STMzNzwzMzc8MzM3ODMzNUUzMzlEMzM3NjMzNzYzMzc1MzM4MzMzODwzMzo6MzM3RTMzNzQzMzg8MzM3RTMzN0UzMzlJMzM4RDMzNzwzMzk7MzM6OTMzOTYzMzdIMzM3NDMzODQzMzo6MzM3NTMzNzQzMzpEMzM3NDMzOTQzMzc1MzM3NTMzODQzMzc2MzM6OzMzOjYzMzo8MzM3OzMzOjQzMzc5MzM5OTMzOTszMzc8MzM6OTMzODQzMzo2MzM2OTMzOUYzMzc2MzM5NjMzOjgzMzo0MzM2NjMzNjkzMzo6MzM4OTMzODYzMzc1MzM3RTMzOjozMzc8MzM3NjMzNzUzMzc0MzM3NDMzNzgzMzk6MzM5OjMzODczMzc8MzM4NzMzNUkzMzk6MzM3OjMzNjYzMzk0MzM6MzMzOUgzMzgzMzM2OzMzNjszMzk0MzM1RTMzOUUzMzY2MzM3ODMzOTczMzdJMzM4NzMzNjYzMzlHMzM5STMzODMzMzo7MzM5STMzOTozMzlHMzM6OTMzODgzMzg1MzM5RTMzNjMzMzgzMzM4PDMzNzYzMzk6MzM2NzMzODgzMzk6MzM4NjMzNjczMzlFMzM5NDMzOUYzMzY8MzM2NjMzNjkzMzc5MzM6RDMzOUkzMzg5MzM6ODMzNjUzMzY3MzM5NTMzOTgzMzc4MzM3RTMzODwzMzo8MzM2NzMzNjgzMzY1MzM2NDMzNjUzMzg0MzM4ODMzOTgzMzdFMzM6PDMzOEQzMzY0MzM4RDMzOjQzMzc6MzM4NTMzOUczMzk0MzM3STMzOjczMzc8MzM4OTMzOkQzMzo6MzM4NDMzN0UzMzg6MzM2NTMzOUYzMzY8MzM6OTMzNzozMzo1MzM3PDMzOTszMzY2MzM4PDMzOTczMzdGMzM4RDMzODMzMzk5MzM3OTMzOTwzMzdFMzM3OjMzNzgzMzk3MzM2NTMzNjgzMzhEMzM4RDMzOjUzMzk8MzM5NTMzNzgzMzg7MzM6ODMzOTczMzY8MzM2NzMzODkzMzg6MzM5PDMzODkzMzc1MzM5STMzNjYzMzgzMzM5STMzODUzMzc2MzM3NzMzNzszMzdHMzM6RDMzODgzMzc6MzM6OTMzODkzMzk7MzM3SDMzODczMzk7MzM5RTMzODMzMzc4MzM5OzMzNjgzMzY6MzM2ODMzODgzMzk3MzM2OjMzOjYzMzo6MzM4MzMzOTozMzlFMzM3RDMzNzwzMzo6MzM3RjMzOEQzMzk8MzM3RzMzOTszMzY1MzM6ODMzOjwzMzo5MzM6MzMzOjczMzg4MzM2OjMzOUkzMzo8MzM6OTMzODszMzk3MzM3SDMzNzUzMzc6MzM5OTMzOEQzMzdGMzM5RjMzOTYzMzo8MzM6RDMzOjMzMzlGMzM1RTMzNzozMzo1MzM1STMzOTkzMzY7MzM3RTMzODgzMzk4MzM6OjMzOTozMzYzMzM4RDMzODwzMzc0MzM2PDMzN0czMzc6MzM4PDMzOjszMzg1MzM5RTMzOjYzMzg8MzM6MzMzNzUzMzk8MzM3OjMzNUUzMzVJMzM5RjMzOkQzMzYzMzM3STMzOTQzMzg1MzM5RzMzODszMzc8MzM3ODMzNzwzMzc6MzM3NjMzNzYzMzk0MzM4NzMzOjQzMzk2MzM3NDMzNjszMzY1MzM6OjMzOjQzMzlEMzM6OjMzOUgzMzlFMzM5NDMzODczMzc2MzM4MzMzOjYzMzg5MzM5RTMzNzkzMzo6MzM5RTMzNjszMzdIMzM3NTMzOUQzMzc8MzM3SDMzODUzMzk5MzM6NTMzN0QzMzVFMzM3RjMzODYzMzlHMzM5NzMzNjkzMzo6MzM3ODMzOjwzMzk5MzM5SDMzODUzMzo4MzM6NDMzODczMzlGMzM5NjMzOUgzMzY0MzM3OTMzN0QzMzg8MzM3RzMzOjYzMzo7MzM5OzMzOUUzMzY2MzM4NDMzNjkzMzY1MzM5STMzODkzMzo7MzM5RDMzNjszMzc2MzM4ODMzNzUzMzo6MzM5RjMzOkQzMzY7MzM3OTMzNjszMzlIMzM3SDMzNjczMzo7MzM6OjMzNUkzMzY2MzM6OzMzOjkzMzk7MzM3RDMzN0UzMzc2MzM3STMzNzszMzo1MzM2OzMzN0UzMzlHMzM4OjMzNjYzMzlJMzM4NDMzOjUzMzc7MzM3RTMzN0kzMzc1MzM3OjMzNzszMzg4MzM6NDMzNjMzMzlEMzM2OjMzOTszMzk0MzM2PDMzODQzMzk1MzM3RDMzNzczMzc8MzM4OzMzOTQzMzg7MzM6PDMzNzkzMzg3MzM2ODMzNUUzMzc4MzM3NTMzODUzMzY2MzM5NjMzNjQzMzg5MzM6OzMzOTUzMzY7MzM3ODMzODszMzdHMzM3NjMzNjQzMzY2MzM4NTMzOTwzMzY4MzM5OzMzOjozMzk0MzM6NDMzNzszMzc4MzM4OTMzOjozMzlGMzM2OTMzNzgzMzozMzM2OjMzOjYzMzg6MzM2OjMzN0YzMzg6MzM6NzMzNjMzMzc6MzM5RTMzNzszMzlHMzM6RDMzOUUzMzlHMzM6NzMzOEQzMzc0MzM6OjMzOEQzMzg2MzM5RjMzNzwzMzdJMzM3OTMzOTszMzg4MzM5OTMzOUkzMzg2MzM5OzMzOkQzMzk1MzM2OTMzODkzMzdJMzM5NTMzODozMzo2MzM5OjMzOTczMzo2MzM3NzMzN0YzMzg2MzM3PDMzNzYzMzY7MzM4OjMzN0UzMzo8MzM5PDMzOjczMzozMzM3OjMzNUUzMzVJMzM5SDMzODwzMzYzMzM3OTMzN0UzMzlIMzM3NTMzOUQzMzg6MzM5RTMzODYzMzg7MzM1RTMzNjgzMzVFMzM2OjMzOjMzMzY0MzM6NTMzNzwzMzY3MzM2OTMzODUzMzozMzM6OzMzOEQzMzVJMzM6NTMzOUczMzlIMzM2ODMzNjMzMzg6MzM1RTMzNzYzMzk4MzM3STMzN0gzMzo7MzM6OjMzNjYzMzY8MzM3RjMzNzszMzg2MzM1STMzOTszMzk4MzM6OTMzN0kzMzY0MzM2OjMzOjkzMzk0MzM3STMzODwzMzk2MzM6OzMzOUUzMzdGMzM5OzMzODYzMzdFMzM2OjMzOjozMzY2MzM2NTMzOTgzMzlIMzM6OTMzODMzMzo5MzM5RDMzNjozMzo0MzM5NzMzNjkzMzc0MzM2OjMzOTYzMzY0MzM6OzMzNzgzMzY2MzM3OjMzNzgzMzlFMzM3NDMzOUczMzk3MzM5NDMzODUzMzo5MzM3NDMzOTwzMzdIMzM6NDMzNjszMzk8MzM3OjMzOTQzMzo7MzM1RTMzOkQzMzg1MzM3RDMzN0czMzY1MzM6NjMzODMzMzc8MzM6NTMzNUUzMzg2MzM3STMzODkzMzdHMzM3RDMzOTwzMzlJMzM4NDMzOUUzMzY4MzM5STMzOjwzMzY6MzM5OzMzOjQzMzg4MzM6OzMzNzUzMzdIMzM1RTMzNjYzMzhEMzM5NDMzODUzMzk3MzM3RjMzOjwzMzg4MzM2ODMzODgzMzg0MzM5NDMzOTkzMzlIMzM2OjMzNzQzMzVFMzM5SDMzOUczMzk6MzM6MzMzODYzMzg4MzM3RjMzOTYzMzo0MzM5OTMzOUczMzdHMzM5NTMzOTgzMzc2MzM5RzMzOUkzMzc3MzM3STMzOjczMzk1MzM2OzMzODszMzo5MzM5RjMzNUUzMzo0MzM4NDMzOTUzMzY6MzM6OzMzODgzMzg7MzM4NzMzNzUzMzg5MzM6PDMzOTQzMzk5MzM3RzMzNzQzMzc8MzM6NjMzNjszMzc4MzM5NzMzNzszMzc4MzM5NjMzNjkzMzhEMzM2MzMzN0kzMzVFMzM6OzMzOTkzMzg4MzM6OzMzODUzMzc8MzM6OzMzOTgzMzlJMzM2PDMzOjgzMzdEMzM3RTMzOjUzMzk2MzM2NzMzNjUzMzg8MzM2OjMzN0kzMzVFMzM6NTMzOUgzMzozMzM5OzMzNzUzMzdGMzM2OTMzOjszMzY7MzM2OzMzODkzMzY6MzM5NTMzNjQzMzk8MzM6MzMzNjkzMzk4MzM6ODMzNjozMzo1MzM4MzMzN0gzMzhEMzM3RjMzOUkzMzdEMzM6NDMzNzYzMzg3MzM5SDMzOTQzMzhEMzM4NTMzOUgzMzo7MzM3SDMzOjQzMzk0MzM4PDMzOTczMzVFMzM5NDMzOkQzMzY1MzM2OjMzNjczMzg5MzM6NjMzOTkzMzc1MzM3RzMzNzYzMzlHMzM4PDMzN0gzMzk3MzM4OTMzNjYzMzk4MzM5RjMzN0YzMzk4MzM6OjMzOUUzMzg7MzM3OzMzNjQzMzk7MzM5STMzN0czMzlEMzM4MzMzOjozMzc5MzM5RTMzNUkzMzY3MzM3OTMzNzUzMzY5MzM1RTMzNUUzMzlFMzM5OTMzOjYzMzg1MzM5OTMzOTczMzk0MzM3OzMzNjQzMzY8MzM3STMzOjkzMzo1MzM2OTMzODkzMzk1MzM1RTMzODMzMzlGMzM4NzMzNzkzMzg7MzM2NDMzNzUzMzc1MzM2OjMzOUkzMzgzMzM5RjMzODszMzk4MzM5NDMzODozMzo2MzM5OjMzODszMzk6MzM3RDMzNjQzMzY2MzM2NDMzNjkzMzg8MzM2NjMzOTkzMzlHMzM5RTMzOUczMzc0MzM5STMzOTQzMzc1MzM5RDMzN0UzMzY2MzM4NDMzNjkzMzo5MzM4OjMzOjszMzc7MzM6NTMzNjQzMzY1MzM2NTMzODUzMzo3MzM3RTMzOTkzMzY1MzM3PDMzNzszMzo5MzM2ODMzODozMzc7MzM6ODMzNjwzMzk2MzM2NDMzOjYzMzpEMzM3RzMzN0gzMzlGMzM2OTMzOjwzMzo6MzM5RzMzODwzMzc7MzM4NDMzNUUzMzg8MzM6OzMzN0QzMzVJMzM6OjMzN0kzMzhEMzM3NzMzOjkzMzc6MzM4NzMzOTYzMzdIMzM3NTMzNjwzMzg7MzM4NzMzODUzMzY4MzM6OzMzOEQzMzk4MzM5NjMzNjkzMzg5MzM2NTMzNzUzMzk7MzM6OTMzOUkzMzozMzM3OTMzNUkzMzdIMzM4NjMzOjwzMzlGMzM4NzMzNzUzMzc1MzM4NDMzOjozMzY1MzM2NDMzN0czMzlIMzM3STMzN0UzMzo3MzM6OjMzNjUzMzVJMzM6MzMzOTUzMzdJMzM5OzMzOjYzMzo4MzM5OjMzN0YzMzo0MzM3RTMzN0QzMzlJMzM2NTMzOTozMzc7MzM3NTMzODwzMzlFMzM4NTMzNzkzMzg4MzM3NzMzOTUzMzlJMzM5NzMzOUczMzk7MzM4OjMzOjozMzk4MzM6NzMzOUYzMzo1MzM2NjMzN0czMzo6MzM3RjMzODQzMzlEMzM6MzMzOTszMzk3MzM5OTMzOEQzMzo2MzM6OjMzOTUzMzY1MzM5ODMzNjQzMzY5MzM6OzMzOUYzMzo7MzM1RTMzNjMzMzo4MzM6OjMzOjozMzg1MzM2OzMzODYzMzg7MzM5STMzNzozMzlFMzM6OzMzN0czMzc2MzM4OTMzNjMzMzlGMzM4MzMzNzUzMzlGMzM3SDMzOUczMzg3MzM2ODMzNjkzMzlJMzM5OzMzOUUzMzg0MzM3PDMzOTozMzdGMzM6NTMzOkQzMzc4MzM4NDMzNzgzMzo0MzM5OjMzOUczMzg0MzM2OjMzOTQzMzgzMzM4OzMzNzszMzY0MzM3NDMzOUYzMzc7MzM2OTMzODozMzo3MzM5SDMzNUUzMzk8MzM5NzMzNzUzMzdHMzM6OjMzNjwzMzY0MzM3RTMzNjczMzY4MzM1RTMzOjszMzVJMzM5OzMzOTozMzVFMzM6OzMzOjwzMzc6MzM3PDMzODszMzY3MzM5RDMzOUUzMzk2MzM5NjMzNjczMzk5MzM2MzMzNjgzMzdJMzM2NzMzOTszMzlJMzM4NzMzOUQzMzk3MzM5RDMzOEQzMzg2MzM6OTMzNjwzMzpEMzM3RzMzNzkzMzozMzM6NjMzNjQzMzg5MzM4OjMzOUUzMzlGMzM2NDMzODQzMzg7MzM4RDMzNjkzMzdIMzM3OzMzOUczMzk0MzM3RTMzNUUzMzdGMzM4OzMzNzozMzk1MzM6NDMzOTkzMzc2MzM4OzMzOTYzMzY8MzM5RjMzNjgzMzo7MzM3ODMzNjczMzdEMzM3NDMzNzYzMzozMzM4OTMzNzwzMzo5MzM6OTMzN0YzMzY5MzM5RjMzOjkzMzVFMzM6ODMzNjYzMzVFMzM2PDMzNjozMzpEMzM5RzMzOEQzMzk1MzM3SDMzN0YzMzo4MzM6OzMzNzgzMzk0MzM3NTMzOjMzMzdJMzM5STMzOUQzMzY4MzM5NTMzOUkzMzk3MzM3RjMzNzwzMzhEMzM6PDMzN0YzMzlEMzM2ODMzN0czMzY3MzM6MzMzODwzMzk6MzM5OTMzNzgzMzk3MzM5NjMzNjMzMzc7MzM4NDMzOTkzMzlGMzM5NjMzOjwzMzdHMzM3PDMzOjYzMzdHMzM2NTMzN0gzMzk1MzM5SDMzN0czMzo7MzM5RDMzODszMzo0MzM6NzMzODkzMzg6MzM5ODMzODgzMzk2MzM5RzMzOjozMzY5MzM4OjMzNzszMzk5MzM1STMzNzczMzo5MzM2NjMzOUczMzY0MzM6NTMzNzkzMzYzMzM2ODMzOUgzMzdHMzM3RDMzOTkzMzlIMzM4PDMzNzwzMzk5MzM1RTMzOTkzMzo7MzM4ODMzNjYzMzo8MzM6ODMzNjMzMzY8MzM5OTMzOjYzMzc0MzM5NDMzODYzMzg0MzM3OjMzNjQzMzk2MzM4NDMzN0UzMzg8MzM3RzMzN0kzMzozMzM4PDMzOjozMzlJMzM6OzMzODgzMzozMzM6OzMzOjozMzk6MzM5OzMzOjMzMzpEMzM6OjMzODwzMzo7MzM4ODMzNjMzMzk3MzM2NTMzNzQzMzlFMzM2NzMzN0QzMzk2MzM6NjMzODUzMzg0MzM3PDMzOjkzMzY6MzM5OTMzODgzMzozMzM2OzMzOjgzMzg5MzM3NTMzODczMzk7MzM2PDMzNjQzMzdJMzM3NjMzN0UzMzo2MzM6OjMzOTgzMzg5MzM2MzMzODYzMzc3MzM6OTMzN0QzMzk3MzM6NTMzNzszMzY2MzM2NzMzN0kzMzc3MzM3SDMzODkzMzo8MzM5STMzOjszMzpEMzM4RDMzODczMzY4MzM3PDMzODkzMzlEMzM3RzMzNjUzMzo1MzM2ODMzOTozMzc8MzM6NTMzOTQzMzc0MzM5RTMzOjQzMzdEMzM4MzMzN0gzMzY0MzM6NTMzODczMzpEMzM2PDMzOUgzMzY3MzM5RDMzOjMzMzg6MzM3RzMzOjkzMzVFMzM3NjMzOTszMzY3MzM5NzMzODMzMzk7MzM3NTMzOjQzMzc5MzM2OjMzNzYzMzk8MzM6RDMzNjQzMzlFMzM6RDMzNjozMzdHMzM2NjMzOUUzMzlFMzM3RDMzNzczMzk1MzM5RDMzNUUzMzk2MzM5OjMzODczMzhEMzM3NjMzOEQzMzdHMzM4NDMzOTczMzk5MzM2OzMzOUUzMzg4MzM5OjMzN0YzMzk1MzM6OjMzN0czMzpEMzM3ODMzNjszMzc0MzM3NTMzOTYzMzY0MzM2OzMzOUYzMzg7MzM3SDMzNzwzMzYzMzM2OzMzNzYzMzlEMzM3NTMzOEQzMzVFMzM3OzMzNzkzMzk3MzM5ODMzODczMzdEMzM5OjMzN0czMzo8MzM2NDMzNjczMzc0MzM6NjMzOTgzMzk2MzM6PDMzNjUzMzk4MzM5NjMzOTwzMzdGMzM6ODMzOEQzMzk2MzM2NzMzNzQzMzozMzM3OTMzODozMzo2MzM4NzMzNzszMzY3MzM5OzMzNjUzMzY0MzM5NTMzNzszMzk2MzM6PDMzOTgzMzdIMzM5STMzODYzMzk7MzM2ODMzOjczMzY5MzM5RDMzOUczMzg7MzM3RzMzNjUzMzVJMzM3NjMzOUQzMzk1MzM3SDMzOjwzMzlEMzM5RTMzN0kzMzc7MzM5RTMzNzwzMzk2MzM3ODMzN0czMzVJMzM6NjMzOjkzMzg4MzM5SDMzN0QzMzg6MzM6RDMzODQzMzdGMzM2NjMzOTgzMzc5MzM2OjMzNzkzMzo5MzM2OTMzNzwzMzo4MzM2ODMzNjszMzlHMzM2NjMzOjYzMzo7MzM4NzMzOjczMzdIMzM3STMzOTgzMzc2MzM4RDMzODwzMzg5MzM5RjMzODMzMzo3MzM6OTMzOUkzMzY1MzM5RjMzODwzMzo8MzM5OTMzOTozMzk6MzM5SDMzOjozMzpEMzM6NTMzOUQzMzY2MzM4NDMzN0kzMzk3MzM4PDMzOUYzMzdJMzM5RDMzOTszMzlIMzM6MzMzODYzMzY6MzM2OjMzNjszMzk6MzM5PDMzOTkzMzk4MzM6MzMzNjMzMzYzMzM5RDMzN0czMzVJMzM3OTMzNzUzMzk8MzM5STMzOjkzMzg7MzM6OTMzOUQzMzo0MzM5NzMzOjczMzo6MzM5RTMzNUUzMzY6MzM4OjMzODczMzdEMzM3NzMzOUczMzg4MzM2NTMzOEQzMzc7MzM5NjMz";
        /* default serial of app */
        private readonly string defaultSerialApp = "4E006A0067007A004D007A00590033004D007A004D0032004D007A004D007A004E006A0051007A004D007A00590031004D007A004D0032004E007A004D007A004E006A0073007A004D007A006B0035004D007A004D0032004F006A004D007A004F00540059007A004D007A00590038004D007A004D0032004F006A004D007A004E006A0063007A004D007A00590033004D007A004D0032004E007A004D007A004E006A0055007A004D007A00590032004D007A004D0035004E0054004D007A004F00540059007A004D007A0059007A004D007A004D0035004E0044004D007A004F00540067007A004D007A006B0032004D007A004D0035004E0044004D007A004E006A0063007A004D007A00590036004D007A004D0035004F0054004D007A004E006A006F007A004D007A0059007A004D007A004D0032004F006A004D007A004F00540055007A004D007A00590031004D007A004D003D00";    

        /// <summary>
        /// Sign xml
        /// </summary>
        /// <returns></returns>
        public string SignXML(JArray jArray)
        {
            // data[0] is the base64 XML document and the optional data[1] is JSON for XmlSigner
            // options. Decoding happens before the try block, so a missing or malformed data[0]
            // throws out of SignXML instead of becoming a result code.
            List<string> data = JArrayToArray(jArray);
            Xml xmlSigner = new Xml(Convert.FromBase64String(data[0]));
            byte[] output = null;
            // Starts as the signing-failed code so that if anything in the try block throws,
            // GetResult reports that code with null output.
            int ret = (int)SIGNING_RESULT.sigSigningFailed;
            try
            {
                XmlSigner signOptions = null;
                // Options are parsed only when a second entry exists and is not a JSON null.
                // Without them, signOptions stays null and the certificate comes from the Windows
                // store instead of from a serial.
                if(data.Count > 1 && data[1] != null)
                {
                    signOptions = JsonConvert.DeserializeObject<XmlSigner>(data[1]);
                }

                CertificateHandle certificateHandle = new CertificateHandle();
                X509Certificate2 certificate = null;
                if(signOptions != null)
                {
                    // The options object supplies the serial used to look up the certificate, so
                    // any options given must name a certificate.
                    certificate = certificateHandle.GetCertificate(signOptions.CertificateSerial);
                }
                else
                {
                    certificate = certificateHandle.LoadCertificateFromWindowsStore();
                }
                // The signer receives the same options object that chose the certificate, or null
                // when none was sent.
                ret = xmlSigner.Sign(out output, certificate, signOptions);
            }
            catch(Exception ex)
            {
                Utils.LOG("Signer.Xml" , ex.Message);
            }
            // On code 0 the output bytes are base64-encoded into the "data" field. On any other
            // code, "data" is empty and "error" carries the message for that code.
            return GetResult(ret, output);
        }

        /// <summary>
        /// Sign cms
        /// </summary>
        /// <returns></returns>
        public string SignCMS(JArray jArray)
        {
            // No certificate is passed here: the one-argument Cms.Sign overload is used. No
            // exceptions are caught, so a missing entry or invalid base64 propagates to the
            // caller.
            List<string> data = JArrayToArray(jArray);
            Cms cms = new Cms(Convert.FromBase64String(data[0]));
            byte[] outputBytes;
            int ret = cms.Sign(out outputBytes);
            return GetResult(ret, outputBytes);
        }

        /// <summary>
        /// Sign Hash
        /// </summary>
        /// <returns></returns>
        public string SignHash(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            // data[0] is base64 of an already computed hash, not the document. The certificate
            // always comes from the Windows store, and SignHash signs the hash bytes as given.
            Cms cms = new Cms(Convert.FromBase64String(data[0]));
            byte[] outputBytes;
            X509Certificate2 x509 = new CertificateHandle().LoadCertificateFromWindowsStore();
            int ret = cms.SignHash(out outputBytes, x509);
            return GetResult(ret, outputBytes);
        }

        /// <summary>
        /// Sign pdf
        /// </summary>
        /// <returns></returns>
        public string SignPDF(JArray jArray)
        {
            // Unlike SignXML, decoding and option parsing are inside the try block, so a bad
            // payload is logged and reported as signing-failed instead of throwing.
            byte[] outputBytes = null;
            int ret = (int)SIGNING_RESULT.sigSigningFailed;
            PdfSigner signOptions = null;
            try
            {
                List<string> data = JArrayToArray(jArray);
                Pdf pdf = new Pdf(Convert.FromBase64String(data[0]));
                // When options are present, their CertificateSerial selects the certificate.
                // Otherwise the Windows store lookup is used, as in SignXML.
                if(data.Count > 1 && data[1] != null)
                {
                    signOptions = JsonConvert.DeserializeObject<PdfSigner>(data[1]);
                }
                               
                CertificateHandle certificateHandle = new CertificateHandle();
                X509Certificate2 certificate = null;
                if(signOptions != null)
                {
                    certificate = certificateHandle.GetCertificate(signOptions.CertificateSerial);
                }
                else
                {
                    certificate = certificateHandle.LoadCertificateFromWindowsStore();
                }
                ret = pdf.Sign(out outputBytes, certificate, signOptions);
            } catch(Exception ex)
            {
                Utils.LOG("Signer.Pdf", ex.Message);
            }

            return GetResult(ret, outputBytes);
        }

        /// <summary>
        /// Sign pdf mutilple pages
        /// </summary>
        /// <returns></returns>
        public string SignPDFMutilplePages(JArray jArray)
        {
            // Same failure default as SignPDF: any exception in the try block leaves ret at
            // signing-failed and outputBytes at null.
            byte[] outputBytes = null;
            int ret = (int)SIGNING_RESULT.sigSigningFailed;

            try
            {
                List<string> data = JArrayToArray(jArray);
                Pdf pdf = new Pdf(Convert.FromBase64String(data[0]));
                // data[1] is required here. A request with a single entry throws on the index and
                // is caught below, producing the signing-failed result.
                PdfSigner signOptions = JsonConvert.DeserializeObject<PdfSigner>(data[1]);
                
                // The certificate always comes from LoadCertificateFromWindowsStore, even when the
                // options object has a serial.
                X509Certificate2 certificate = new CertificateHandle().LoadCertificateFromWindowsStore();
                ret = pdf.SignMultiplePages(out outputBytes, certificate, signOptions);
            }
            catch(Exception ex)
            {
                Utils.LOG("Signer.Pdf.SignPDFMutilplePages", ex.Message);
            }
            
            return GetResult(ret , outputBytes);
        }

        /// <summary>
        /// Sign office (.DOCX, .XLSX, .PPTX)
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SignOffice(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            // data[0] is the base64 .docx, .xlsx or .pptx package. As in SignCMS, no certificate
            // is passed and nothing is caught here.
            Office signer = new Office(Convert.FromBase64String(data[0]));
            byte[] outputBytes;
            int ret = signer.Sign(out outputBytes);
            return GetResult(ret, outputBytes);
        }

        /// <summary>
        /// Sign array data, arr = [jsarr, type:('pdf', 'xml', 'txt', 'cms', 'hash', 'docx', 'xlsx', 'pptx'), serial]
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SinArrData(JArray jArray)
        {
            // Expects at least three entries: data[0] is JSON array text of base64 documents,
            // data[1] the type name, and data[2] the certificate serial. The optional data[3] "1"
            // clears the PIN cache, and the optional data[4] is JSON options for pdf or xml. One
            // certificate is looked up once and reused for every document. The result is a JSON
            // array of strings, each itself a JSON result. For example, two PDFs give
            // ["{...}","{...}"], and an unrecognised type gives [].
            List<string> list = new List<string>();
            List<string> data = JArrayToArray(jArray);
            // jsArr
            SignerParameters signOptions = new SignerParameters();
            signOptions.jsArr = data[0];
            signOptions.type = data[1];
            signOptions.serial = data[2];

            CertificateHandle certHandle = new CertificateHandle();
            // The certificate is resolved before the cache is cleared because ClearPINCache needs
            // the certificate whose cached PIN is being dropped.
            X509Certificate2 cert = certHandle.GetCertificate(signOptions.serial);
            // the param 3 = 1 if refresh the PIN cache
            if(data.Count > 3 && data[3].Equals("1"))
            {
                certHandle.ClearPINCache(cert);
            }

            // jsArr is JSON text nested inside the outer array, so it is parsed a second time and
            // flattened into base64 strings, one per document.
            List<string> lstBase64Data = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signOptions.jsArr));
            // Type names are matched with case-sensitive Equals, so "PDF" matches no branch and
            // produces an empty list.
            if(signOptions.type.Equals("pdf")) // sign PDF
            {
                PdfSigner pdfOptions = null;
                if(data.Count > 4)
                {
                    // param 4 = options of pdf
                    pdfOptions =  JsonConvert.DeserializeObject<PdfSigner>(data[4]);
                }
                // The same pdfOptions object, or null, applies to every PDF in the batch.
                foreach(string base64InputData in lstBase64Data)
                {
                    byte[] outputPdf = null;

                    // Each PDF has its own try block and signing-failed default, so one bad
                    // document adds a failure entry and the loop continues with the next. In the
                    // txt, cms, xml, Office and hash branches below, an exception leaves
                    // SinArrData altogether.
                    int ret = (int)SIGNING_RESULT.sigSigningFailed;
                    try
                    {
                        ret = new Pdf(Convert.FromBase64String(base64InputData)).Sign(out outputPdf, cert, pdfOptions);
                    }
                    catch(Exception ex)
                    {
                        Utils.LOG("Signer.Pdf", ex.Message);
                    }

                    // Results are appended in input order, so entry i of the returned array
                    // answers document i.
                    list.Add(GetResult(ret, outputPdf));
                }
            }
            else if(signOptions.type.Equals("txt") || signOptions.type.Equals("cms")) // sign CMS/TXT
            {
                foreach(string base64InputData in lstBase64Data)
                {
                    byte[] output;

                    Cms cms = new Cms(Convert.FromBase64String(base64InputData));
                    // The two-argument Cms.Sign is used here with the looked-up certificate,
                    // unlike SignCMS, which passes none.
                    int ret = cms.Sign(out output, cert);

                    list.Add(GetResult(ret, output));
                }
            }
            else if(signOptions.type.Equals("xml")) // sign XML
            {
                XmlSigner xmlOptions = null;
                // data[4] holds XML options here, in the same slot used for PDF options in the
                // branch above.
                if(data.Count > 4)
                {
                    // param 4 = options of xml
                    xmlOptions = JsonConvert.DeserializeObject<XmlSigner>(data[4]);
                }

                foreach(string base64InputData in lstBase64Data)
                {
                    byte[] output;

                    Xml xmlSigner = new Xml(Convert.FromBase64String(base64InputData));
                    int ret = xmlSigner.Sign(out output, cert, xmlOptions);
                    list.Add(GetResult(ret, output));
                }
            }
            else if(signOptions.type.Equals("docx") || signOptions.type.Equals("xlsx") || signOptions.type.Equals("pptx"))  // sign Office
            {
                foreach(string base64InputData in lstBase64Data)
                {
                    byte[] output;

                    Office officeSigner = new Office(Convert.FromBase64String(base64InputData));
                    int ret = officeSigner.Sign(out output, cert);
                    list.Add(GetResult(ret, output));
                }
            }
            else if(signOptions.type.Equals("hash")) // sign Hash
            {
                foreach(string base64InputData in lstBase64Data)
                {
                    byte[] output;

                    Cms cms = new Cms(Convert.FromBase64String(base64InputData));
                    // For "hash", each base64 entry is a precomputed hash and is signed with
                    // SignHash, not embedded as content.
                    int ret = cms.SignHash(out output, cert);
                    list.Add(GetResult(ret, output));
                }
            }

            return JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// Batch signing where each item carries its own type. data[0] is JSON array text whose
        /// entries are JSON objects with type, data and sigOptions. data[1] is a comma-separated
        /// serial list or null. data[2] "1" clears the PIN cache. data[3] "0" selects the
        /// list-based certificate lookup. The whole body is in one try block, so any uncaught
        /// exception ends in the single-entry failure list at the end of the method.
        /// </summary>
        public string SinArrDataAdvanced(JArray jArray)
        {
            try
            {
                List<string> list = new List<string>();
                List<string> data = JArrayToArray(jArray);
                // data[0] = jsArr,  data[1] = serial
                SignerParameters signOptions = new SignerParameters();
                signOptions.jsArr = data[0];
                signOptions.serial = data[1];

                // get all certificate serial in string and then pass it to certificateHandle
                List<string> serials = null;
                // Split keeps every piece, including empty ones. For example, "01AB,02CD" gives
                // ["01AB","02CD"], and "01AB," gives ["01AB",""].
                if(signOptions.serial != null)
                {
                    serials = new List<string>(signOptions.serial.Split(','));
                }

                CertificateHandle certificateHandle = new CertificateHandle();
                int certRet;
                X509Certificate2 certificate = null;
                // With data[3] equal to "0", the whole serial list goes to the list-based
                // GetCertificate. Otherwise only the first serial is used, or the Windows store
                // when no serial was given, and that path also receives the static token-only and
                // PKCS#11-only flags. All paths pass LANGUAGE for prompt messages.
                if(data.Count > 3 && data[3].Equals("0"))
                {
                    // if do not load all cert
                    certificate = certificateHandle.GetCertificate(serials, out certRet, LANGUAGE);
                }
                else
                {
                    if(serials != null)
                    {
                        // serials[0] is the first piece of the split, so only that serial is tried
                        // on this path, whatever follows the first comma.
                        certificate = certificateHandle.GetCertificate(serials[0], out certRet, LANGUAGE, DocumentSigner.GetCertOnlyFromToken, DocumentSigner.GetCertByPkcs11);
                    }
                    else
                    {
                        certificate = certificateHandle.LoadCertificateFromWindowsStore(out certRet, LANGUAGE, DocumentSigner.GetCertOnlyFromToken, DocumentSigner.GetCertByPkcs11);
                    }
                }

                // With no certificate, the method returns at once with a one-entry list. The
                // cancel code from the lookup becomes the user-cancel result, and any other code
                // becomes code 2, which GetResult reports as "Not found certificate".
                if(certificate == null)
                {
                    string response;
                    if(certRet == (int)ErrorCode.ERR_NUMBER_CANCEL) // close the select list
                    {
                        response = GetResult((int)SIGNING_RESULT.sigUserCancel, null, signOptions.type);
                    } 
                    else // not found cert
                    {
                        response = GetResult(2, null, signOptions.type);
                    }
                    list.Add(response);
                    return JsonConvert.SerializeObject(list);
                }

                // refresh cache PIN code, the params 2 = 1 if refresh the PIN cache
                if(data.Count > 2 && data[2].Equals("1"))
                {
                    // xoa cache PIN
                    certificateHandle.ClearPINCache(certificate);
                }
                
                List<string> lstBase64Data = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signOptions.jsArr));
                // signResult holds the code of the last handled item. When an item returns
                // user-cancel, the loop stops before the next one and no later item gets an entry.
                // For example, with three items where the second is cancelled, the list has two
                // entries.
                int signResult = 0;
                foreach(string jsonData in lstBase64Data)
                {
                    if(signResult == (int)SIGNING_RESULT.sigUserCancel) // user has cancelled
                    {
                        // không tiếp tục ký, và không phải throw exception 
                        break;
                    }
                    // Each entry is a JSON object string. An item whose type matches no branch
                    // adds nothing to the list and leaves signResult unchanged.
                    ObjData item = JsonConvert.DeserializeObject<ObjData>(jsonData);
                    if(item.type.Equals("pdf")) // sign PDF
                    {
                        PdfSigner pdfOptions = null;
                        if(item.sigOptions != null)
                        {
                            pdfOptions = JsonConvert.DeserializeObject<PdfSigner>(item.sigOptions);
                        }

                        byte[] outputPdf = null;
                        string serialSigned = null;
                        int ret = (int)SIGNING_RESULT.sigSigningFailed;
                        try
                        {
                            Pdf pdfSigner = new Pdf(Convert.FromBase64String(item.data));
                            // For each item, the certificate is fetched again through
                            // GetCertificate using the serial of the one chosen above. The
                            // returned certificate's serial is what the result reports.
                            X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                            serialSigned = cert.GetSerialNumberString();
                            ret = pdfSigner.Sign(out outputPdf, cert, pdfOptions);
                        }
                        catch(Exception ex)
                        {
                            Utils.LOG("Signer.Pdf" , ex.Message);
                        }

                        // serialSigned stays null when the exception came before the certificate
                        // was fetched, so the "serial" field is then null.
                        list.Add(GetResult(ret, outputPdf, item.type, serialSigned));
                        signResult = ret;

                    }
                    else if(item.type.Equals("txt") || item.type.Equals("cms")) // sign CMS/TXT
                    {
                        // The non-PDF branches have no try block of their own: an exception from
                        // decoding or signing is caught by the outer handler, and the results
                        // gathered so far are discarded.
                        Cms cms = new Cms(Convert.FromBase64String(item.data));
                        byte[] output;
                        X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        int ret = cms.Sign(out output, cert);
                        list.Add(GetResult(ret, output, item.type, cert.GetSerialNumberString()));
                        signResult = ret;
                    }
                    else if(item.type.Equals("xml")) // sign XML
                    {
                        Xml xmlSigner = new Xml(Convert.FromBase64String(item.data));

                        XmlSigner xmlOptions = null;
                        if(item.sigOptions != null)
                        {
                            xmlOptions = JsonConvert.DeserializeObject<XmlSigner>(item.sigOptions);
                        }

                        byte[] output;
                        X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        int ret = xmlSigner.Sign(out output, cert, xmlOptions);

                        list.Add(GetResult(ret, output, item.type, cert.GetSerialNumberString()));
                        signResult = ret;
                    }
                    else if(item.type.Equals("docx") || item.type.Equals("xlsx") || item.type.Equals("pptx")) // sign Office
                    {
                        Office officeSigner = new Office(Convert.FromBase64String(item.data));

                        byte[] output;
                        X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        int ret = officeSigner.Sign(out output, cert);

                        list.Add(GetResult(ret, output, item.type, cert.GetSerialNumberString()));
                        signResult = ret;
                    }
                    else if(item.type.Equals("hash")) // sign Hash
                    {
                        Cms cms = new Cms(Convert.FromBase64String(item.data));

                        byte[] output;
                        X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        int ret = cms.SignHash(out output, cert);

                        list.Add(GetResult(ret, output, item.type, cert.GetSerialNumberString()));
                        signResult = ret;
                    }
                    else if(item.type.Equals("cmsdetached")) // sign detached
                    {
                        // Detached signing: the document is hashed here with SHA-1, and only the
                        // 20-byte digest goes to Cms.SignHash, so the signature does not embed the
                        // content. For example, an item whose data decodes to 3 bytes still passes
                        // a 20-byte digest.
                        int ret = (int)SIGNING_RESULT.sigSigningFailed;

                        // compute Hash
                        byte[] sha1Hash = null;
                        try
                        {
                            var sha1 = new System.Security.Cryptography.SHA1Managed();
                            sha1Hash = sha1.ComputeHash(Convert.FromBase64String(item.data));
                        }
                        catch(Exception e)
                        {
                            // If the data is not valid base64, ret becomes bad-input and sha1Hash
                            // stays null, so the signing step below is skipped and the entry
                            // reports code 1 with a null serial.
                            ret = (int)SIGNING_RESULT.sigBadInput;
                            Utils.LOG("DocumentSigner.SignDetached", e.Message);
                        }

                        // use hash to sign
                        byte[] output = null;
                        string serialNumber = null;
                        if(sha1Hash != null)
                        {
                            Cms cms = new Cms(sha1Hash);

                            X509Certificate2 cert = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                            ret = cms.SignHash(out output, cert);
                            serialNumber = cert.GetSerialNumberString();
                        }

                        // ret keeps its signing-failed default only if hashing succeeded and
                        // SignHash overwrote it; otherwise the bad-input code set above is
                        // reported.
                        list.Add(GetResult(ret, output, item.type, serialNumber));
                        signResult = ret;
                    }
                }

                return JsonConvert.SerializeObject(list);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.signHashAdvanced", e.Message);
            }

            // Reached only after an exception in the try block. The list has one signing-failed
            // entry with type "" and no serial, so callers always receive a JSON array.
            List<string> list2 = new List<string>();
            list2.Add(GetResult((int)SIGNING_RESULT.sigSigningFailed, null, ""));
            return JsonConvert.SerializeObject(list2);
        }

        /// <summary>
        /// Convert byte array to base64
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string Base64Encode(byte[] plainText)
        {
            // Null input gives null, so a success result with no output bytes has a null "data"
            // field.
            if(plainText == null)
            {
                return null;
            }
            return Convert.ToBase64String(plainText);
        }

        /// <summary>
        /// Decode base64 to original string
        /// </summary>
        /// <param name="base64EncodedData"></param>
        /// <returns></returns>
        public static string Base64Decode(string base64EncodedData)
        {
            // The decoded bytes are read as UTF-8. Null gives null, and text that is not valid
            // base64 throws a FormatException from Convert.
            if(base64EncodedData == null)
            {
                return null;
            }

            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Short forms that pass null for the missing type and serial, so those fields appear as
        /// null in the serialized DataResponse.
        /// </summary>
        private string GetResult(int ret, byte[] output)
        {
            return GetResult(ret, output, null, null);
        }

        private string GetResult(int ret, byte[] output, string type)
        {
            return GetResult(ret, output, type, null);
        }

        /// <summary>
        /// Maps a signer result code to a response. Only code 0 carries data; every other code
        /// sends empty data and a fixed English message. The cases match plain integers, so they
        /// must agree with the values the signers and SinArrDataAdvanced return; that method passes
        /// 2 literally for a missing certificate. For example, ret 11 gives an empty "data" and the
        /// message "The action was cancelled by the user", while ret -1 or 12 falls to "Unknown
        /// Error".
        /// </summary>
        private string GetResult(int ret, byte[] output, string type, string serial)
        {
            string s = "";
            switch(ret)
            {
                case 0:
                    s = CreateJsonResult(ret, Base64Encode(output), type, "", serial);
                    break;
                case 2:
                    s = CreateJsonResult(ret, "", type, "Not found certificate", serial);
                    break;
                case 1:
                    s = CreateJsonResult(ret, "", type, "Bad input", serial);
                    break;
                case 4:
                    s = CreateJsonResult(ret, "", type, "Private key not exists", serial);
                    break;
                case 3:
                    s = CreateJsonResult(ret, "", type, "Signing failed", serial);
                    break;
                case 5:
                    s = CreateJsonResult(ret, "", type, "Exception unknow", serial);
                    break;
                case 6:
                    s = CreateJsonResult(ret, "", type, "Not found mutilple pages pramater", serial);
                    break;
                case 7:
                    s = CreateJsonResult(ret, "", type, "Page number not allow", serial);
                    break;
                case 9:
                    s = CreateJsonResult(ret, "", type, "Not found id tag signing", serial);
                    break;
                case 8:
                    s = CreateJsonResult(ret, "", type, "Not found tag signing", serial);
                    break;
                case 10:
                    s = CreateJsonResult(ret, "", type, "Data contains one or more signatures invalid", serial);
                    break;
                case 11:
                    s = CreateJsonResult(ret, "", type, "The action was cancelled by the user", serial);
                    break;
                default:
                    s = CreateJsonResult(ret, "", type, "Unknown Error", serial);
                    break;
            }
            return s;
        }

        /// <summary>
        /// Flattens the top level of a JSON array into strings. Each child is cast with Json.NET's
        /// explicit string conversion: a JSON null becomes a null entry, a number becomes its text
        /// form, and a nested array or object throws. A null jArr throws before the loop starts.
        /// </summary>
        private static List<string> JArrayToArray(JArray jArr)
        {
            List<string> list = new List<string>();
            foreach(var token in jArr.Children())
            {
                list.Add((string)token);
            }
            return list;
        }

        /// <summary>
        /// Each new instance copies the "Version" app setting into the shared Main.VERSION when
        /// that setting exists. When it is missing, Main.VERSION keeps its previous value.
        /// </summary>
        public DocumentSigner()
        {
            string version = ConfigurationManager.AppSettings["Version"];
            if(version != null)
            {
                Main.VERSION = ConfigurationManager.AppSettings["Version"];
            }
        }

        /// <summary>
        /// Global variable language
        /// </summary>
        public static string LANGUAGE { get; set; } = "vi_VN";
        /// <summary>
        /// Check if the license has checked
        /// </summary>
        public static bool IsLicenseChecked { get; private set; } = false;

        /// <summary>
        /// Get certificate only from token
        /// </summary>
        public static bool GetCertOnlyFromToken { get; set; } = false;

        /// <summary>
        /// Only get certificate by pkcs#11
        /// </summary>
        public static bool GetCertByPkcs11 { get; set; } = false;

        /// <summary>
        /// Force show list cert
        /// </summary>
        public static bool ShowCertListDialog { get; set; } = false;

        /// <summary>
        /// List domain has checked license
        /// </summary>
        public static List<string> DomainLicensChecked { get; private set; } = new List<string>();

        /// <summary>
        /// Choose file
        /// </summary>
        /// <returns></returns>
        public string ChooseFile()
        {
            // Returns "{}" when the dialog is cancelled or an error occurs. Otherwise it returns
            // an object with the chosen path and the base64 of the file's bytes. Backslashes in
            // the path are doubled for the JSON text, so C:\a\b.txt is written as C:\\a\\b.txt.
            string result = "";    
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();             
                openFileDialog.FilterIndex = 1;
                openFileDialog.Multiselect = false; // the answer carries one file
                // The list only ever holds the one dialog thread. Joining it makes the calling
                // thread wait until the dialog closes and the lambda has written result.
                List<System.Threading.Thread> threads = new List<System.Threading.Thread>();
                var t = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart((param) =>   //Wrapper thread
                {
                    // A topmost, minimized owner form is passed to ShowDialog so that the dialog
                    // is parented to a topmost window. The form is disposed as soon as the dialog
                    // returns.
                    Form owner = new Form() { TopMost = true, WindowState = FormWindowState.Minimized };
                    DialogResult showDialog = openFileDialog.ShowDialog(owner);
                    owner.Dispose();
                    if(DialogResult.OK == (showDialog))
                    {
                        // The whole file is read into memory and base64-encoded, so the response
                        // grows with the file size.
                        string content = Convert.ToBase64String(FileUtils.ReadFileToByte(openFileDialog.FileName));
                        result = String.Format("\"path\":\"{0}\", \"base64\":\"{1}\"", openFileDialog.FileName.Replace("\\" , "\\\\"), content);
                    }
                }));
                // WinForms common dialogs need a single-threaded apartment, and SetApartmentState
                // must be called before Start, since it cannot be changed once the thread runs.
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                threads.Add(t);

                foreach(System.Threading.Thread thread in threads)
                {
                    thread.Join();
                }
                // Disposal waits until after Join, so the dialog is not disposed while the worker
                // thread still uses it.
                openFileDialog.Dispose();
            }
            catch(Exception e)
            {
                // Exceptions on the calling thread are logged here and result stays "". An
                // exception thrown inside the worker thread's lambda is not caught by this
                // handler.
                Utils.LOG("ChooseFile",e.Message);
            }
            return "{" + result + "}";
        }

        /// <summary>
        /// Set license key
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns>Json result</returns>
        public string SetLicenseKey(JArray jArray)
        {
            // data[0] is the license key. On failure, the response is code -1 with LicenseKey's
            // message. On success, it is code 1, IsLicenseChecked is set for the whole process,
            // and the current connection's domain is recorded.
            List<string> data = JArrayToArray(jArray);
            if(data == null || data.Count < 1)
            {
                return CreateJsonResult(-1, "", "Failed to set license key");
            }
            string message;
            bool ret = LicenseKey.SetLicenseKey(data[0], out message);
            if(!ret)
            {
                return CreateJsonResult(-1, "", message);
            }
            else
            {
                IsLicenseChecked = true;
                // add when call success
                string domain = ConnectionDetails.domainConnect;
                // The domain is stored twice, as d and as d#, so a lookup of either form matches.
                // The Contains check on the plain form keeps repeated calls from adding
                // duplicates.
                if(domain != null && !DomainLicensChecked.Contains(domain))
                {
                    DomainLicensChecked.Add(domain);
                    // add with fragment
                    DomainLicensChecked.Add(domain + "#");
                }
                return CreateJsonResult(1, "", message);
            }
        }

        public string SignMessage(JArray jArray)
        {
            // With no entries, the fixed defaultHex string is returned in place of a signature.
            // Otherwise data[0] is signed by Utils.SignMessage using the embedded certificate and
            // serial strings.
            List<string> data = JArrayToArray(jArray);
            if(data == null || data.Count < 1)
            {
                Utils.LOG("Signer.CheckPluginAdvanced", "Not found signal data");
                return defaultHex;
            }

            string message = data[0];
            return Utils.SignMessage(certHex, defaultSerialApp, message);
        }

        /// <summary>
        /// Writes each character code in lowercase hex without padding. For example, "A\n" gives
        /// "41" followed by "a", so "41a".
        /// </summary>
        private string StringToHex(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach(char t in text) { sb.Append(Convert.ToInt32(t).ToString("x")); }
            return sb.ToString();
        }

        /// <summary>
        /// Validate Certificate
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int ValidateCertificate(JArray jArray)
        {
            // Needs three entries. A missing entry or any exception in CertificateHandle is logged
            // and turned into 1; otherwise the handle's own code is returned unchanged.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().ValidateCertificate(data[0], data[1], data[2]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.ValidateCertificate", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Validate Certificate Base64
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int ValidateCertificateBase64(JArray jArray)
        {
            // Same pattern as ValidateCertificate for base64 input: three entries are read, and 1
            // is returned on any exception.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().ValidateCertificateBase64(data[0], data[1], data[2]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.ValidateCertificateBase64", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Validate CheckValidTime
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckValidTime(JArray jArray)
        {
            // Needs two entries. Like the validation wrappers, it returns 1 when anything throws.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckValidTime(data[0], data[1]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckValidTime", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Validate CheckValidTimeBase64
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckValidTimeBase64(JArray jArray)
        {
            // Two-entry base64 form of CheckValidTime; returns 1 on any exception.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckValidTimeBase64(data[0], data[1]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckValidTimeBase64", e.Message);
            }
            return 1;
        }
        /// <summary>
        /// Check OCSP
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckOCSP(JArray jArray)
        {
            // Three entries are passed to CheckOCSP. An exception gives 1, the same value these
            // wrappers use for every failure.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckOCSP(data[0], data[1], data[2]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckOCSP", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Check OCSP base64
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckOCSPBase64(JArray jArray)
        {
            // Base64 form of CheckOCSP with three entries; returns 1 when anything throws.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckOCSPBase64(data[0], data[1], data[2]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckOCSPBase64", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Check CRL
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckCRL(JArray jArray)
        {
            // The CRL check takes four entries, one more than the OCSP wrappers. A shorter array
            // throws on data[3] and returns 1.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckCRL(data[0], data[1], data[2], data[3]);
            }
            catch(Exception e)
            {
                // Log entries from this wrapper carry the "Signer.CheckOCSP" tag.
                Utils.LOG("Signer.CheckOCSP", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Check CRL base64
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int CheckCRLBase64(JArray jArray)
        {
            // Four-entry base64 CRL check. Its log entries carry the "Signer.CheckOCSPBase64" tag.
            try
            {
                List<string> data = JArrayToArray(jArray);
                return new CertificateHandle().CheckCRLBase64(data[0], data[1], data[2], data[3]);
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckOCSPBase64", e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Show Certificate Viewer with serial number
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public int ShowCertificateViewer(JArray jArray)
        {
            // data[0] is the serial of the certificate to display. An empty array or an exception
            // returns 0; otherwise the viewer's own return code is passed through.
            try
            {
                List<string> data = JArrayToArray(jArray);
                if(data.Count > 0)
                {
                    return CertificateHandle.ShowCertificateViewer(data[0]);
                }
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckOCSPBase64", e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Set the language use for message when select certificate
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SetLanguage(JArray jArray)
        {
            // Any non-empty first entry is stored unchecked in the static LANGUAGE.
            // SinArrDataAdvanced and GetCertInfo read it for every later request in the process.
            List<string> data = JArrayToArray(jArray);
            if(data == null || data.Count < 1)
            {
                return CreateJsonResult(-1, "", "Failed to set language");
            }
            LANGUAGE = data[0];
            return CreateJsonResult(1, "", "Set language successfully");
        }

        /// <summary>
        /// Set get cert only from usb token
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SetGetCertFromUsbToken(JArray jArray)
        {
            // Only the exact string "1" turns the flag on; any other value, such as "true", turns
            // it off. An empty array returns -1 and leaves the current flag unchanged.
            List<string> data = JArrayToArray(jArray);
            bool opt = false;
            if(data != null && data.Count > 0)
            {
                if(data[0].Equals("1"))
                {
                    opt = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Failed to set option get cert");
            }
            // The flag is static, so it changes the certificate lookup of later SinArrDataAdvanced
            // calls from any connection.
            GetCertOnlyFromToken = opt;
            return CreateJsonResult(1, "", "Set option successfully");
        }

        /// <summary>
        /// Set get cert only by pkcs11
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SetGetCertByPkcs11(JArray jArray)
        {
            // Same parsing as SetGetCertFromUsbToken. The flag set here is passed to certificate
            // lookups in SinArrDataAdvanced and to GetCertInfo.
            List<string> data = JArrayToArray(jArray);
            bool opt = false;
            if(data != null && data.Count > 0)
            {
                if(data[0].Equals("1"))
                {
                    opt = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Failed to set option get cert by pkcs11");
            }
            GetCertByPkcs11 = opt;
            return CreateJsonResult(1, "", "Set option successfully");
        }

        /// <summary>
        /// Set force show list cert
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string SetShowCertListDialog(JArray jArray)
        {
            // Same "1"-only parsing. The stored flag is copied into each CertificateHandle that
            // GetCertInfo creates.
            List<string> data = JArrayToArray(jArray);
            bool opt = false;
            if(data != null && data.Count > 0)
            {
                if(data[0].Equals("1"))
                {
                    opt = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Failed to set option show list");
            }
            ShowCertListDialog = opt;
            return CreateJsonResult(1, "", "Set option show list successfully");
        }

        /// <summary>
        /// Check token
        /// </summary>
        /// <returns>-1: Exception</returns>
        public int CheckToken()
        {
            // The token object is built with a null argument just for the check. Any exception is
            // logged and returned as -1; otherwise the token's own code is passed through.
            try
            {
                return new Pkcs11CryptoToken(null).CheckToken();
            }
            catch(Exception e)
            {
                Utils.LOG("Signer.CheckToken", e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Get certificate info
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public string GetCertInfo(JArray jArray)
        {
            // data[0] equal to "1" asks for all certificates; an empty or null array means false.
            // The handle receives the static dialog flag, LANGUAGE and the PKCS#11 flag, but not
            // the token-only flag.
            List<string> data = JArrayToArray(jArray);
            bool all = false;
            if(data != null && data.Count > 0)
            {
                if(data[0].Equals("1"))
                {
                    all = true;
                }
            }
            return new CertificateHandle { ShowCertListDialog = ShowCertListDialog }.GetCertInfo(LANGUAGE, all, DocumentSigner.GetCertByPkcs11);
        }
    }
}
