event_inherited();
