/*
 * Defines the failure type that carries a code and an optional status, and the contracts for
 * protecting byte data with entropy and for versioned reads and writes of saved sharing state.
 */
namespace Renmenia.Globals.AccountSharing {
 using System;
 internal sealed class SharingFailure:Exception {
  internal SharingFailure(string code,int status=0):base(code){Code=code;Status=status;}
  internal string Code{get;private set;}
  internal int Status{get;private set;}
 }
 internal interface ISharingProtection {
  byte[] Protect(byte[] plain,byte[] entropy);
  byte[] Unprotect(byte[] cipher,byte[] entropy);
 }
 internal interface ISharingStorage {
  SharingSaved Read();
  void Write(SharingSaved value,long expectedVersion);
 }
}
