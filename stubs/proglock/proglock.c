/*
 * proglock.c - stand-in for the native lock library libproglock.so that the SAT desktop program and
 * sat_cmd load by DllImport (002_SAT/src/Obtanix/Sat/SecuredApp.cs). The original library is outside
 * code that cannot be had; this replacement is written from its callers alone (the 7 exports they
 * call, the error-code enums tProgPack_ErrorCodes and tX509Validation_ErrorCodes, the call order) and
 * does the work with OpenSSL:
 *   - ProgLockLoadTrustedCerts: loads every certificate of a PEM (or one DER) chain file into a trust
 *     store and reports their subjects and counts;
 *   - ProgLockVerifyCert: verifies a device certificate against the loaded store, with a cause text;
 *   - ProgLockAddLockedHeader / ProgLockAddRecipient / ProgLockBuildProg: write the locked program,
 *     a readable header (the lines SecuredApp.ExtractRecipientSerialNums parses, ending with a line
 *     END_READABLE_SECTION) followed by the plain file as CMS EnvelopedData (DER, AES-256-CBC) that
 *     only the private keys of the recipients' certificates open;
 *   - ProgLockClear / ProgLockUnloadTrustedCerts: drop the state between runs.
 * One caller at a time (the programs call it from one thread).
 */
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <openssl/bio.h>
#include <openssl/cms.h>
#include <openssl/crypto.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>
#include <openssl/x509_vfy.h>

#define EXPORT __attribute__((visibility("default")))

typedef enum {
    ProgPack_Result_Ok,
    ProgPack_InvalidArg,
    ProgPack_FileNotFound,
    ProgPack_FileAddFailed,
    ProgPack_RemoveFailed,
    ProgPack_InvalidDestinationPath,
    ProgPack_MissingContents,
    ProgPack_MissingFilesOnDisk,
    ProgPack_ZipFailed,
    ProgPack_UnzipFailed,
    ProgPack_KeyLoadFailed,
    ProgPack_InvalidState,
    ProgPack_FileIOError,
    ProgPack_AddRecipientError,
    ProgPack_EncryptionError,
    ProgPack_DecryptionError
} tProgPack_ErrorCodes;

typedef enum {
    X509Validation_Result_Ok,
    X509Validation_X509Error,
    X509Validation_ValidationFailed,
    X509Validation_RngError,
    X509Validation_KeyError
} tX509Validation_ErrorCodes;

static X509_STORE *trusted;             /* loaded trusted certificates */
static STACK_OF(X509) *recipients;      /* certificates the program is locked for */
static char *header_name;               /* ProgLockAddLockedHeader arguments */
static char *header_details;
static tProgPack_ErrorCodes add_error;  /* first failed ProgLockAddRecipient, reported by the build */

/* Reads all certificates of a file: PEM (any number) or DER (one). NULL when none could be read. */
static STACK_OF(X509) *read_certs(const char *file)
{
    STACK_OF(X509) *certs = sk_X509_new_null();
    BIO *bio = BIO_new_file(file, "rb");
    X509 *cert;

    if (certs == NULL || bio == NULL) {
        BIO_free(bio);
        sk_X509_free(certs);
        return NULL;
    }
    while ((cert = PEM_read_bio_X509(bio, NULL, NULL, NULL)) != NULL)
        sk_X509_push(certs, cert);
    if (sk_X509_num(certs) == 0) {
        BIO_reset(bio);
        if ((cert = d2i_X509_bio(bio, NULL)) != NULL)
            sk_X509_push(certs, cert);
    }
    ERR_clear_error();
    BIO_free(bio);
    if (sk_X509_num(certs) == 0) {
        sk_X509_free(certs);
        return NULL;
    }
    return certs;
}

/* The DN as .NET shows it: CN first, ", " between the parts. */
static void name_text(const X509_NAME *name, char *buf, size_t len)
{
    BIO *mem = BIO_new(BIO_s_mem());
    int n;

    buf[0] = '\0';
    if (mem == NULL)
        return;
    X509_NAME_print_ex(mem, name, 0, (ASN1_STRFLGS_RFC2253 & ~ASN1_STRFLGS_ESC_MSB)
                       | XN_FLAG_SEP_CPLUS_SPC | XN_FLAG_DN_REV | XN_FLAG_FN_SN);
    n = BIO_read(mem, buf, (int)len - 1);
    buf[n > 0 ? n : 0] = '\0';
    BIO_free(mem);
}

static void time_text(const ASN1_TIME *t, char *buf, size_t len)
{
    BIO *mem = BIO_new(BIO_s_mem());
    int n;

    buf[0] = '\0';
    if (mem == NULL)
        return;
    ASN1_TIME_print(mem, t);
    n = BIO_read(mem, buf, (int)len - 1);
    buf[n > 0 ? n : 0] = '\0';
    BIO_free(mem);
}

/* Appends sep and text to a caller buffer of len bytes, both or neither; 0 when they did not fit. */
static int append(char *buf, int len, const char *sep, const char *text)
{
    size_t used = strlen(buf);

    if (used + strlen(sep) + strlen(text) + 1 > (size_t)len)
        return 0;
    strcpy(buf + used, sep);
    strcat(buf + used, text);
    return 1;
}

static char *dup_str(const char *s)
{
    return s == NULL ? NULL : OPENSSL_strdup(s);
}

/*
 * Adds every certificate of chainFile to the trust store. subDns receives their subjects, joined by
 * "; " as far as subDnsLen allows; allCnt the number of certificates in the file, retCnt the number
 * of subjects written to subDns.
 */
EXPORT tX509Validation_ErrorCodes ProgLockLoadTrustedCerts(const char *chainFile, char *subDns, int subDnsLen,
                                                           int *allCnt, int *retCnt)
{
    STACK_OF(X509) *certs;
    char dn[512];
    int i;

    if (allCnt != NULL)
        *allCnt = 0;
    if (retCnt != NULL)
        *retCnt = 0;
    if (subDns != NULL && subDnsLen > 0)
        subDns[0] = '\0';
    if (chainFile == NULL)
        return X509Validation_X509Error;
    if ((certs = read_certs(chainFile)) == NULL)
        return X509Validation_X509Error;
    if (trusted == NULL && (trusted = X509_STORE_new()) == NULL) {
        sk_X509_pop_free(certs, X509_free);
        return X509Validation_KeyError;
    }
    for (i = 0; i < sk_X509_num(certs); i++) {
        X509 *cert = sk_X509_value(certs, i);

        /* A certificate already in the store (same chain loaded twice) is not an error. */
        X509_STORE_add_cert(trusted, cert);
        ERR_clear_error();
        if (allCnt != NULL)
            (*allCnt)++;
        name_text(X509_get_subject_name(cert), dn, sizeof dn);
        if (subDns != NULL && subDnsLen > 0
            && append(subDns, subDnsLen, subDns[0] == '\0' ? "" : "; ", dn) && retCnt != NULL)
            (*retCnt)++;
    }
    sk_X509_pop_free(certs, X509_free);
    return X509Validation_Result_Ok;
}

/* Verifies the first certificate of certFile against the trusted certificates loaded so far. */
EXPORT tX509Validation_ErrorCodes ProgLockVerifyCert(const char *certFile, char *cause, int causeLen)
{
    STACK_OF(X509) *certs;
    X509_STORE_CTX *ctx;
    X509 *cert, *bad;
    char text[1024], part[512];
    int err, ok;
    tX509Validation_ErrorCodes rc = X509Validation_Result_Ok;

    if (cause != NULL && causeLen > 0)
        cause[0] = '\0';
    text[0] = '\0';
    if (certFile == NULL || (certs = read_certs(certFile)) == NULL) {
        snprintf(text, sizeof text, "unreadable certificate file %s", certFile ? certFile : "(null)");
        rc = X509Validation_X509Error;
        goto done;
    }
    cert = sk_X509_value(certs, 0);
    if (trusted == NULL && (trusted = X509_STORE_new()) == NULL) {
        sk_X509_pop_free(certs, X509_free);
        snprintf(text, sizeof text, "no trust store");
        rc = X509Validation_KeyError;
        goto done;
    }
    ctx = X509_STORE_CTX_new();
    if (ctx == NULL || !X509_STORE_CTX_init(ctx, trusted, cert, NULL)) {
        X509_STORE_CTX_free(ctx);
        sk_X509_pop_free(certs, X509_free);
        snprintf(text, sizeof text, "verification could not start");
        rc = X509Validation_X509Error;
        goto done;
    }
    ok = X509_verify_cert(ctx);
    if (ok != 1) {
        err = X509_STORE_CTX_get_error(ctx);
        bad = X509_STORE_CTX_get_current_cert(ctx);
        if (bad == NULL)
            bad = cert;
        switch (err) {
        case X509_V_ERR_CERT_HAS_EXPIRED:
            time_text(X509_get0_notAfter(bad), part, sizeof part);
            snprintf(text, sizeof text, "certificate expired (not valid after %s)", part);
            break;
        case X509_V_ERR_CERT_NOT_YET_VALID:
            time_text(X509_get0_notBefore(bad), part, sizeof part);
            snprintf(text, sizeof text, "certificate not yet valid (not valid before %s)", part);
            break;
        case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
        case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
        case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
        case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
            name_text(X509_get_issuer_name(bad), part, sizeof part);
            snprintf(text, sizeof text, "unknown issuer %s (%s)", part, X509_verify_cert_error_string(err));
            break;
        default:
            snprintf(text, sizeof text, "%s", X509_verify_cert_error_string(err));
            break;
        }
        rc = X509Validation_ValidationFailed;
    }
    X509_STORE_CTX_free(ctx);
    sk_X509_pop_free(certs, X509_free);
done:
    ERR_clear_error();
    if (cause != NULL && causeLen > 0)
        snprintf(cause, (size_t)causeLen, "%s", text);
    return rc;
}

EXPORT void ProgLockUnloadTrustedCerts(void)
{
    X509_STORE_free(trusted);
    trusted = NULL;
}

/* Names the locked program in the readable header. */
EXPORT tProgPack_ErrorCodes ProgLockAddLockedHeader(const char *progName, const char *details)
{
    if (progName == NULL)
        return ProgPack_InvalidArg;
    OPENSSL_free(header_name);
    OPENSSL_free(header_details);
    header_name = dup_str(progName);
    header_details = dup_str(details ? details : "");
    return ProgPack_Result_Ok;
}

/* Adds the certificate (first one of certFile) whose key will open the locked program. */
EXPORT tProgPack_ErrorCodes ProgLockAddRecipient(const char *certFile, const char *details)
{
    STACK_OF(X509) *certs;
    FILE *f;
    tProgPack_ErrorCodes rc = ProgPack_Result_Ok;

    (void)details;
    if (certFile == NULL) {
        rc = ProgPack_InvalidArg;
    } else if ((f = fopen(certFile, "rb")) == NULL) {
        rc = ProgPack_FileNotFound;
    } else {
        fclose(f);
        if ((certs = read_certs(certFile)) == NULL) {
            rc = ProgPack_AddRecipientError;
        } else {
            if (recipients == NULL)
                recipients = sk_X509_new_null();
            if (recipients == NULL || !sk_X509_push(recipients, sk_X509_value(certs, 0)))
                rc = ProgPack_AddRecipientError;
            else
                sk_X509_set(certs, 0, NULL);
            sk_X509_pop_free(certs, X509_free);
        }
    }
    if (rc != ProgPack_Result_Ok && add_error == ProgPack_Result_Ok)
        add_error = rc;
    return rc;
}

/* Writes text to a JSON string literal. */
static void put_json(FILE *out, const char *s)
{
    fputc('"', out);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\')
            fputc('\\', out);
        fputc(*s, out);
    }
    fputc('"', out);
}

static void put_base(FILE *out, const char *path)
{
    const char *slash = strrchr(path, '/');
    put_json(out, slash ? slash + 1 : path);
}

/*
 * Writes destination: the readable header, the line END_READABLE_SECTION, then the content of
 * plainProgFile as DER CMS EnvelopedData (AES-256-CBC) for every added recipient.
 */
EXPORT tProgPack_ErrorCodes ProgLockBuildProg(const char *plainProgFile, const char *destination)
{
    BIO *in = NULL, *out = NULL;
    CMS_ContentInfo *cms = NULL;
    FILE *dest = NULL;
    char dn[512], stamp[32];
    time_t now = time(NULL);
    int i;
    tProgPack_ErrorCodes rc = ProgPack_Result_Ok;

    if (plainProgFile == NULL || destination == NULL)
        return ProgPack_InvalidArg;
    if (header_name == NULL || recipients == NULL || sk_X509_num(recipients) == 0)
        return add_error != ProgPack_Result_Ok ? add_error : ProgPack_InvalidState;
    if (add_error != ProgPack_Result_Ok)
        return add_error;
    if ((in = BIO_new_file(plainProgFile, "rb")) == NULL) {
        ERR_clear_error();
        return ProgPack_FileNotFound;
    }
    cms = CMS_encrypt(recipients, in, EVP_aes_256_cbc(), CMS_BINARY);
    if (cms == NULL) {
        rc = ProgPack_EncryptionError;
        goto done;
    }
    if ((dest = fopen(destination, "wb")) == NULL) {
        rc = ProgPack_InvalidDestinationPath;
        goto done;
    }
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fputs("{\n\"PROG\": ", dest);
    put_json(dest, header_name);
    fputs(",\n\"DETAILS\": ", dest);
    put_json(dest, header_details);
    fputs(",\n\"SOURCE\": ", dest);
    put_base(dest, plainProgFile);
    fprintf(dest, ",\n\"CREATED\": \"%s\",\n\"CONTENT\": \"CMS EnvelopedData, DER, AES-256-CBC\",\n", stamp);
    fputs("\"RECIPIENTS\": [\n", dest);
    for (i = 0; i < sk_X509_num(recipients); i++) {
        X509 *cert = sk_X509_value(recipients, i);
        ASN1_INTEGER *serial = X509_get_serialNumber(cert);
        BIGNUM *bn = ASN1_INTEGER_to_BN(serial, NULL);
        char *hex = bn ? BN_bn2hex(bn) : NULL;

        fputs("{\n\"SERIAL\": ", dest);
        put_json(dest, hex ? hex : "");
        fputs(",\n\"ISSUER\": ", dest);
        name_text(X509_get_issuer_name(cert), dn, sizeof dn);
        put_json(dest, dn);
        /* SUBJECT comes last, so its line carries no trailing comma. */
        fputs(",\n\"SUBJECT\": ", dest);
        name_text(X509_get_subject_name(cert), dn, sizeof dn);
        put_json(dest, dn);
        fputs(i + 1 < sk_X509_num(recipients) ? "\n},\n" : "\n}\n", dest);
        OPENSSL_free(hex);
        BN_free(bn);
    }
    fputs("]\n}\nEND_READABLE_SECTION\n", dest);
    if (fflush(dest) != 0) {
        rc = ProgPack_FileIOError;
        goto done;
    }
    out = BIO_new_fp(dest, BIO_NOCLOSE);
    if (out == NULL || i2d_CMS_bio(out, cms) != 1 || BIO_flush(out) != 1)
        rc = ProgPack_FileIOError;
done:
    ERR_clear_error();
    BIO_free(out);
    if (dest != NULL && fclose(dest) != 0 && rc == ProgPack_Result_Ok)
        rc = ProgPack_FileIOError;
    if (dest != NULL && rc != ProgPack_Result_Ok)
        remove(destination);
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    return rc;
}

/* Forgets header and recipients, ready for the next program. */
EXPORT void ProgLockClear(void)
{
    sk_X509_pop_free(recipients, X509_free);
    recipients = NULL;
    OPENSSL_free(header_name);
    OPENSSL_free(header_details);
    header_name = NULL;
    header_details = NULL;
    add_error = ProgPack_Result_Ok;
}
