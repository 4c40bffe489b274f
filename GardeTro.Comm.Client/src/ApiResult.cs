/*
 * Generic envelope pairing a success flag and message with a typed payload of type T.
 */
using GardeTro.Comm.Client;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardeTro.Comm.Client
{
    public class ApiResult<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
