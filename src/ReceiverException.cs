/*
 * Defines the library's exception hierarchy: ReceiverException carries an optional Code and an
 * Arguments array next to the message, and its four subclasses differ only in setting Code to a
 * fixed ErrorCode member in every constructor. Arguments are stored as given and never formatted
 * into Message, so Message is exactly the string passed in.
 */
using System;

public class ReceiverException : Exception
{
    /// <summary>
    /// Left null by every ReceiverException constructor; only the subclasses fill it.
    /// </summary>
    public ErrorCode? Code { get; set; }

    public object[]? Arguments { get; set; }

    public ReceiverException() { }

    public ReceiverException(string message) : base(message) { }

    public ReceiverException(string message, Exception inner) : base(message, inner) { }

    /// <summary>
    /// With a call like new ReceiverException("x", someException), C# picks the (string, Exception)
    /// overload over this params one, so the exception becomes InnerException and Arguments stays
    /// null.
    /// </summary>
    public ReceiverException(string message, params object[] arguments) : base(message) =>
        Arguments = arguments;

    public ReceiverException(string message, Exception inner, params object[] arguments) : base(message, inner) =>
        Arguments = arguments;
}

/// <summary>
/// Carries ErrorCode.Validation; the other subclasses below repeat this same five-constructor shape
/// with their own code.
/// </summary>
public class ValidationException : ReceiverException
{
    public ValidationException() =>
        Code = ErrorCode.Validation;

    public ValidationException(string message) : base(message) =>
        Code = ErrorCode.Validation;

    public ValidationException(string message, Exception inner) : base(message, inner) =>
        Code = ErrorCode.Validation;

    public ValidationException(string message, params object[] arguments) : base(message, arguments) =>
        Code = ErrorCode.Validation;

    /// <summary>
    /// Chains to the base (message, inner) constructor and sets Arguments here, which leaves the
    /// same state as the base params constructor would.
    /// </summary>
    public ValidationException(string message, Exception inner, params object[] arguments) : base(message, inner)
    {
        Code = ErrorCode.Validation;
        Arguments = arguments;
    }
}

public class ConnectionException : ReceiverException
{
    public ConnectionException() =>
        Code = ErrorCode.Connection;

    public ConnectionException(string message) : base(message) =>
        Code = ErrorCode.Connection;

    public ConnectionException(string message, Exception inner) : base(message, inner) =>
        Code = ErrorCode.Connection;

    public ConnectionException(string message, params object[] arguments) : base(message, arguments) =>
        Code = ErrorCode.Connection;

    public ConnectionException(string message, Exception inner, params object[] arguments) : base(message, inner)
    {
        Code = ErrorCode.Connection;
        Arguments = arguments;
    }
}

public class AuthenticationException : ReceiverException
{
    public AuthenticationException() =>
        Code = ErrorCode.Authentication;

    public AuthenticationException(string message) : base(message) =>
        Code = ErrorCode.Authentication;

    public AuthenticationException(string message, Exception inner) : base(message, inner) =>
        Code = ErrorCode.Authentication;

    public AuthenticationException(string message, params object[] arguments) : base(message, arguments) =>
        Code = ErrorCode.Authentication;

    public AuthenticationException(string message, Exception inner, params object[] arguments) : base(message, inner)
    {
        Code = ErrorCode.Authentication;
        Arguments = arguments;
    }
}

public class ParseException : ReceiverException
{
    public ParseException() =>
        Code = ErrorCode.Parse;

    public ParseException(string message) : base(message) =>
        Code = ErrorCode.Parse;

    public ParseException(string message, Exception inner) : base(message, inner) =>
        Code = ErrorCode.Parse;

    /// <summary>
    /// Forwards arguments to the base params constructor, so an Exception passed as the only extra
    /// value still binds to the (string, Exception) overload instead.
    /// </summary>
    public ParseException(string message, params object[] arguments) : base(message, arguments) =>
        Code = ErrorCode.Parse;

    public ParseException(string message, Exception inner, params object[] arguments) : base(message, inner)
    {
        Code = ErrorCode.Parse;
        Arguments = arguments;
    }
}
