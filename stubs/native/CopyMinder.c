/* Stand-in for the CopyMinder licence libraries rl64, sw64 and rv64 (librl64.so, libsw64.so, librv64.so),
 * written from 003_AllaRo/src/license/CopyMinder*.cs. No licence is ever found: every call refuses,
 * the algorithm result is left unmatched, the product code and key stay empty. */

#define CM_NO_LICENCE 1

int CM_CheckProtectionWithAlgorithm(int options, int numAlgVars, const int *algVars, int *algResult) { return CM_NO_LICENCE; }
int CM_GetFeatures(int *features) { return CM_NO_LICENCE; }
int CM_GetProductCode(char *prodcode) { return CM_NO_LICENCE; }
int CM_GetProductKeyA(char *prodkey) { return CM_NO_LICENCE; }
int CM_IsItTrial(int *isTrial) { return CM_NO_LICENCE; }
int CM_EndNetworkUser(void) { return CM_NO_LICENCE; }

int CM_SDA_Read(unsigned char *buffer, int offset, int numBytesToRead, int *numBytesRead, int flags)
{
	*numBytesRead = 0;
	return CM_NO_LICENCE;
}
