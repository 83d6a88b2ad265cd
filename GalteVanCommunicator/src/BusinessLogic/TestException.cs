/*
 * An exception that carries a hash key and also appends that key to its message text.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic;

public class TestException : Exception
{
	public string HashKey { get; }
	
	/// <summary>
	/// The key is joined to the message with no separator, so "failed " and "ab" give "failed ab".
	/// </summary>
	public TestException(string message, string hashKey) : base(message + hashKey)
	{
		HashKey = hashKey;
	}
	public TestException(string message, string hashKey, Exception innerException) : base(message + hashKey, innerException)
	{
		HashKey = hashKey;
	}
}
