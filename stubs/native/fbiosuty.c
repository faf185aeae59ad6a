/* Stand-in for fbiosuty.dll, the CLEARSURE BIOS interface (a device): built as fbiosuty.dll beside each
   program. The BIOS state is the [BIOS] section of fbiosuty.txt in STUBS_DIR (Capability, Status,
   ScriptVersion, Passcode); without that file the calls fail, as on a PC without CLEARSURE.
   Commands (all bytes of a command add up to 0 mod 256, its checksum makes it so):
     0x1000 activate:   header, fixed fields (the passcode among them), then AT_Command_Length script bytes;
                        stores the passcode and the script's version ("CLEARSURE-SCRIPT <n>" first line)
                        and marks the PC activated, in progress until a reboot.
     0x1001 inactivate: header and the passcode; with the stored passcode clears the activation, in
                        progress until a reboot; another passcode is refused.
   A reboot is modelled by editing Status in the state file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

#define STATE_FILE "fbiosuty.txt"
#define ERROR_SUCCESS 0u
#define ERROR_NO_DEVICE 1u
#define ERROR_BAD_COMMAND 2u
#define ERROR_ACCESS_DENIED 5u

#define STATUS_ACTIVATED 0x8000u
#define STATUS_IN_PROGRESS 0x0100u

#define CMD_ACTIVATE 0x1000u
#define CMD_INACTIVATE 0x1001u
#define HEADER_SIZE 5                   /* command, structure version, checksum */
#define PASSCODE_SIZE 64
#define ACTIVATE_FIXED_SIZE 573         /* the header and the fixed fields of an activation */
#define AT_LENGTH_OFFSET 537

typedef struct {
    uint16_t wCapability;
    uint16_t wStatus;
    uint16_t wScriptVersion;
} GABI_FJMISC_BSPF_INFO_V2;

typedef struct {
    unsigned capability, status, scriptVersion;
    char passcode[PASSCODE_SIZE + 1];
} BiosState;

static int load_state(BiosState *state)
{
    char value[128];
    memset(state, 0, sizeof(*state));
    if (!standin_get(STATE_FILE, "BIOS", "Capability", value, sizeof(value))) {
        return 0;
    }
    state->capability = (unsigned)strtoul(value, NULL, 0);
    if (standin_get(STATE_FILE, "BIOS", "Status", value, sizeof(value))) {
        state->status = (unsigned)strtoul(value, NULL, 0);
    }
    if (standin_get(STATE_FILE, "BIOS", "ScriptVersion", value, sizeof(value))) {
        state->scriptVersion = (unsigned)strtoul(value, NULL, 0);
    }
    standin_get(STATE_FILE, "BIOS", "Passcode", state->passcode, sizeof(state->passcode));
    return 1;
}

static int save_state(const BiosState *state)
{
    char path[4096];
    FILE *fp;
    standin_path(STATE_FILE, path, sizeof(path));
    fp = fopen(path, "w");
    if (fp == NULL) {
        return 0;
    }
    fprintf(fp, "[BIOS]\nCapability=0x%04X\nStatus=0x%04X\nScriptVersion=%u\nPasscode=%s\n",
            state->capability, state->status, state->scriptVersion, state->passcode);
    fclose(fp);
    return 1;
}

uint32_t GABI_FJMISC_GetBspfInfo_V2(GABI_FJMISC_BSPF_INFO_V2 *info, uint16_t *status, uint16_t *error)
{
    BiosState state;
    if (!load_state(&state)) {
        *error = (uint16_t)ERROR_NO_DEVICE;
        return ERROR_NO_DEVICE;
    }
    info->wCapability = (uint16_t)state.capability;
    info->wStatus = (uint16_t)state.status;
    info->wScriptVersion = (uint16_t)state.scriptVersion;
    *status = 0;
    *error = 0;
    return ERROR_SUCCESS;
}

static void read_field(const uint8_t *at, size_t size, char *out)
{
    memcpy(out, at, size);
    out[size] = '\0';
}

uint32_t GABI_FJMISC_SetBspfCommand_V2(const uint8_t *command, uint32_t size, uint16_t *status, uint16_t *error)
{
    BiosState state;
    char passcode[PASSCODE_SIZE + 1];
    uint8_t sum = 0;
    uint32_t i, code = ERROR_SUCCESS;

    *status = 0;
    if (!load_state(&state)) {
        code = ERROR_NO_DEVICE;
    } else if (size < HEADER_SIZE + PASSCODE_SIZE) {
        code = ERROR_BAD_COMMAND;
    } else {
        for (i = 0; i < size; i++) {
            sum = (uint8_t)(sum + command[i]);
        }
        read_field(command + HEADER_SIZE, PASSCODE_SIZE, passcode);
        if (sum != 0) {
            code = ERROR_BAD_COMMAND;
        } else if ((command[0] | (command[1] << 8)) == CMD_ACTIVATE) {
            const uint8_t *at = command + AT_LENGTH_OFFSET;
            uint32_t atLength = at[0] | (at[1] << 8) | ((uint32_t)at[2] << 16) | ((uint32_t)at[3] << 24);
            if (size < ACTIVATE_FIXED_SIZE || size - ACTIVATE_FIXED_SIZE != atLength || passcode[0] == '\0') {
                code = ERROR_BAD_COMMAND;
            } else {
                char script[64];
                read_field(command + ACTIVATE_FIXED_SIZE, atLength < sizeof(script) - 1 ? atLength : sizeof(script) - 1, script);
                if (sscanf(script, "CLEARSURE-SCRIPT %u", &state.scriptVersion) != 1) {
                    state.scriptVersion = 0;
                }
                memcpy(state.passcode, passcode, sizeof(passcode));
                state.status |= STATUS_ACTIVATED | STATUS_IN_PROGRESS;
            }
        } else if ((command[0] | (command[1] << 8)) == CMD_INACTIVATE) {
            if ((state.status & STATUS_ACTIVATED) == 0 || strcmp(passcode, state.passcode) != 0) {
                code = ERROR_ACCESS_DENIED;
            } else {
                state.passcode[0] = '\0';
                state.status = (state.status & ~STATUS_ACTIVATED) | STATUS_IN_PROGRESS;
            }
        } else {
            code = ERROR_BAD_COMMAND;
        }
    }
    if (code == ERROR_SUCCESS && !save_state(&state)) {
        code = ERROR_NO_DEVICE;
    }
    *error = (uint16_t)code;
    return code;
}
