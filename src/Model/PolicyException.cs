/*
 * An ApplicationException that carries an integer Reason along with the usual message and inner
 * exception, and every constructor sets Reason after the base constructor runs.
 */
using System;

namespace Restrictor.Model
{
  public class PolicyException : ApplicationException
  {
    public int Reason { get; set; }

    public PolicyException(int reason) : base()
    {
      Reason = reason;
    }

    public PolicyException(int reason, string message)
      : base(message)
    {
      Reason = reason;
    }

    public PolicyException(int reason, string message, Exception innerException)
      : base(message, innerException)
    {
      Reason = reason;
    }
  }
}
