using System;

namespace Brarovo.Front.Api.SolbeTia.Models;

[Serializable]
public class LorbebexSettings
{
    public bool precheck_qr_enabled { get; set; } = false;
}
