/*
 * Declares an internal class whose only member is a static boolean field.
 */
using ArmDot.Client;
using ArmDot.Engine;
using ArmDot.Shared;
using Mono;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Pdb;
using Mono.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Cryptography;

internal class GetHeadersToValueTuple
{
	/// <summary>
	/// Starts false, since it has no initializer, and being static it is shared by all code that
	/// reads or sets it.
	/// </summary>
	internal static bool Flag;
}
