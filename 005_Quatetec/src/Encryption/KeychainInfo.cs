using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.AppBase.Persona;
using Quatetec.Cloud;
using Quatetec.Util;
using Quatetec.Util.coder;
using Quatetec.Util.streams;

namespace Quatetec.Encryption
{
}
