/*
 * Exception carrying a string key and integer status beside its message, so a catching caller can
 * read both directly.
 */
using System;
using Application;
using Contracts.DTOs;
using Contracts.Helpers;
using Contracts.Interfaces;
using Contracts.Models;
using Contracts.Queries;
using Contracts.Statements;
using Contracts.Validator;
using Microsoft.Data.SqlClient;

namespace Quantum.Platform.Server;
internal sealed class DealerInvoiceWarningException : Exception
{
    /// <summary>
    /// Key and status are stored as given, without null or range checks.
    /// </summary>
    public DealerInvoiceWarningException(string key, string message, int status) : base(message)
    {
        this.Key = key;
        this.Status = status;
    }

    internal string Key { get; }
    internal int Status { get; }
}
