/*
 * Input checks for an IPv4 address and a phone number string.
 */
using System;
using System.Text.RegularExpressions;

namespace UniTerm
{
  public static class Utils
  {
    public static bool ValidateIPv4(string ipString)
    {
      if (String.IsNullOrWhiteSpace(ipString))
      {
        return false;
      }
      
      String[] splitValues = ipString.Split('.');
      if (splitValues.Length != 4)
      {
        return false;
      }
      
      foreach(string value in splitValues)
      {
        string s1 = value.Trim() ?? "";
        try {
          int tryval = Convert.ToInt32(s1);
          if (tryval < 0 || tryval > 255) return false;
        } catch (Exception)
        {
          return false;
        }
      }
      
      return true;
    }

    
    public static bool IsPhoneNumber(string number)
    {
      // Optional leading + then 9 to 31 digits and nothing else; a null argument makes Regex.Match
      // throw.
      return Regex.Match(number, @"^([+]?\b[0-9]{9,31})$").Success;
    }
    
  }
}
