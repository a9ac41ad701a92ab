// The tablet's own USB MIDI ports, through Web MIDI.
let access = null;

export function isSupported() {
    return typeof navigator.requestMIDIAccess === 'function';
}

export async function requestOutputs() {
    access = await navigator.requestMIDIAccess({ sysex: false });
    return Array.from(access.outputs.values()).map(o => ({ id: o.id, name: o.name }));
}

function send(id, bytes) {
    const output = access?.outputs.get(id);
    if (!output) throw new Error('The MIDI port is not connected.');
    output.send(bytes);
}

const status = (kind, channel) => kind | (channel & 0x0f);

export function sendControlChange(id, channel, number, value) {
    send(id, [status(0xb0, channel), number & 0x7f, value & 0x7f]);
}

export function sendProgramChange(id, channel, program, bankMsb, bankLsb) {
    if (bankMsb != null) send(id, [status(0xb0, channel), 0, bankMsb & 0x7f]);
    if (bankLsb != null) send(id, [status(0xb0, channel), 32, bankLsb & 0x7f]);
    send(id, [status(0xc0, channel), program & 0x7f]);
}

export function sendNoteOn(id, channel, note, velocity) {
    send(id, [status(0x90, channel), note & 0x7f, velocity & 0x7f]);
}

export function sendNoteOff(id, channel, note, velocity) {
    send(id, [status(0x80, channel), note & 0x7f, velocity & 0x7f]);
}
