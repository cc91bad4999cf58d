/*
 * Serializable request carrying a question and a string-keyed file map, which starts empty so it
 * is not null by default.
 */
using System;
using System.Collections.Generic;

namespace AlvaVio.Ai;

[Serializable]
public class AiRequest
{
   public string? Question { get; set; }

   public Dictionary<string, string> Files { get; set; } = new Dictionary<string, string>();
}
