/*
 * Enums shared in SecureShell for connection protocol type and required letter case.
 */
namespace SecureShell
{
    public enum CS_CONNECT_TYPE
    {
        UNDECIDED,
        TCP_FTP,
        SSH_SFTP,
        END_CONNECT_PROTOCOLS
    }

    public enum REQUIRED_CASE
    {
        UNKNOWN,
        ANY,
        LOWER
    }

}
