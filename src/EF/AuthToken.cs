/*
 * Entity Framework row holding one stored OAuth token set for an identity and usage: its sandbox
 * flag, access and refresh tokens, lifetime, issue and refresh times, token type and scope.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
  public class AuthToken
  {
    /// <summary>
    /// The database assigns this key on insert, so a new row keeps the default zero until it is
    /// saved.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
    public int AuthTokenId { get; set; }

    [MaxLength(64)]
    public string Identity { get; set; }

    [MaxLength(64)]
    public string Usage { get; set; }

    [Required]
    public bool Sandbox { get; set; }

    [MaxLength(256)]
    public string AccessToken { get; set; }

    [MaxLength(256)]
    public string RefreshToken { get; set; }

    [Required]
    public int ExpiresIn { get; set; }

    [Required]
    public DateTime IssuedAt { get; set; }

    [Required]
    public DateTime RefreshedAt { get; set; }

    [MaxLength(64)]
    public string TokenType { get; set; }

    [MaxLength(256)]
    public string Scope { get; set; }

  }

}
