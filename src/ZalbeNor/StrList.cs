/*
 * Pairs an integer ID with a list of string options.
 */
using System.Collections.Generic;

namespace ZalbeNor {
  public class StrList {
    public List<string> Options = new List<string>() { "" };
    public int ID = 0;
    public StrList(int id, List<string> opts) {
      // Keeps the caller's list itself, replacing the default one-entry list.
      Options = opts; ID = id;
    }
  }
}
