# Builds the native stand-ins and the program, bundled by mkbundle into bin/ beside them.
PROGRAM = bin/belnerio-win32-driverserver

all: bin/libadvapi32.so bin/tunnel.dll bin/wireguard.dll $(PROGRAM)

bin/libadvapi32.so: stubs/advapi32.c stubs/winstub.h
	mkdir -p bin
	gcc -Wall -shared -fPIC -o $@ $<

bin/tunnel.dll: stubs/wireguard.c stubs/winstub.h
	mkdir -p bin
	gcc -Wall -shared -fPIC -o $@ $< -lcrypto

bin/wireguard.dll: bin/tunnel.dll
	ln -sf tunnel.dll $@

$(PROGRAM): $(wildcard src/*/*.cs* stubs/Windows/*.cs*)
	dotnet build src/CalriFen -c Release -o build
	mkbundle --simple --deps -L build --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o $@ build/belnerio-win32-driverserver.exe

test: all
	rm -rf build/winstub build/eventlog
	WINSTUB_DIR=$(CURDIR)/build/winstub MONO_EVENTLOG_TYPE=local:$(CURDIR)/build/eventlog LD_LIBRARY_PATH=$(CURDIR)/bin dotnet test tests

.PHONY: all test
