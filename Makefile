# The stand-in of the control must be in LD_LIBRARY_PATH, where Mono looks for ole32.
export LD_LIBRARY_PATH := $(CURDIR)/stubs

stubs/libole32.so: stubs/ole32.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

test: stubs/libole32.so
	dotnet test tests

.PHONY: test
