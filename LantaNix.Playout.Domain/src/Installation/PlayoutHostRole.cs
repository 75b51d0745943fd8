/*
 * Names the two roles a playout host takes: primary or standby.
 */
namespace LantaNix.Playout.Domain.Installation;

public enum PlayoutHostRole { Primary, Standby }
