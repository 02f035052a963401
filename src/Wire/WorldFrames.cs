using System.Buffers;
using System.Text.Json;

namespace VelbeTec.Sdk.Wire;
